#!/bin/sh
# Stand-in for an RTSP camera: GStreamer's RTSP server sends a generated test pattern (H.264) at rtsp://127.0.0.1:8554/cam.
# Needs: apt-get install -y python3-gi gir1.2-gst-rtsp-server-1.0 gstreamer1.0-plugins-base gstreamer1.0-plugins-good gstreamer1.0-plugins-ugly
exec /usr/bin/python3 - "${1:-8554}" <<'PY'
import sys
import gi
gi.require_version("Gst", "1.0")
gi.require_version("GstRtspServer", "1.0")
from gi.repository import GLib, Gst, GstRtspServer

Gst.init(None)
server = GstRtspServer.RTSPServer(address="127.0.0.1", service=sys.argv[1])
factory = GstRtspServer.RTSPMediaFactory()
factory.set_launch("( videotestsrc is-live=true ! video/x-raw,width=1280,height=720,framerate=25/1 ! clockoverlay "
                   "! x264enc tune=zerolatency key-int-max=25 ! rtph264pay name=pay0 pt=96 )")
factory.set_shared(False)
server.get_mount_points().add_factory("/cam", factory)
server.attach(None)
print(f"camera: rtsp://127.0.0.1:{sys.argv[1]}/cam", flush=True)
GLib.MainLoop().run()
PY
