/*
 * Keeps a camera window's position and size in step with its RtspCameraSession data context, and
 * snaps the window's edges to nearby edges while it is dragged. Each move first checks the axes
 * that are already snapped. A held axis stays pinned until movement in one direction adds up past
 * UnsnapThreshold. It then enters a cooldown that blocks re-snapping until its edges are more than
 * SnapThreshold from every target. Free axes snap their nearer edge to the closest edge of the
 * screen working area or the owner window. _syncingFromWindow mutes the handlers while the
 * window's own code sets Position or size.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GcsX.ViewModels;
using System;
using System.Collections.Generic;

namespace GcsX.Views
{
    public partial class RtspCameraWindow : Window
    {
        /// <summary>
        /// True while this class sets Position or size itself, so the change events it raises are
        /// not treated as user moves or written back to the session.
        /// </summary>
        private bool _syncingFromWindow;
        
        private const int SnapThreshold = 16;
        private const int UnsnapThreshold = 24;
        
        /// <summary>
        /// int.MinValue means this axis is not held at a snapped coordinate; any other value is the
        /// pixel coordinate the axis is pinned to.
        /// </summary>
        private int _snapHoldX = int.MinValue;
        private int _snapHoldY = int.MinValue;
        
        /// <summary>
        /// Pixels dragged away from the hold in the current direction; _snapDir holds that
        /// direction's sign and a reversal restarts the count.
        /// </summary>
        private int _snapAccumX;
        private int _snapAccumY;
        private int _snapDirX;
        private int _snapDirY;
        
        /// <summary>
        /// Set when an axis breaks free of a snap, so it does not snap straight back to the edge it
        /// just left.
        /// </summary>
        private bool _snapCooldownX;
        private bool _snapCooldownY;
        
        public RtspCameraWindow()
        {
            InitializeComponent();
            PositionChanged += OnPositionChanged;
            SizeChanged += OnSizeChanged;
            Closing += OnWindowClosing;
        }
        
        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);
            if (DataContext is RtspCameraSession session)
            {
                // Loading the session's geometry would otherwise fire OnPositionChanged and
                // OnSizeChanged, and the new window starts with no hold or cooldown.
                _syncingFromWindow = true;
                Position = new PixelPoint(session.X, session.Y);
                Width = session.Width;
                Height = session.Height;
                _snapHoldX = int.MinValue;
                _snapHoldY = int.MinValue;
                _snapAccumX = 0;
                _snapAccumY = 0;
                _snapCooldownX = false;
                _snapCooldownY = false;
                _syncingFromWindow = false;
            }
        }
        
        private void OnPositionChanged(object? sender, PixelPointEventArgs e)
        {
            if (_syncingFromWindow) return;
            
            // Width and Height are in device-independent units while positions are in pixels, so
            // sizes are scaled; for example, 400 wide at scaling 1.5 gives 600 pixels.
            double scaling = RenderScaling;
            int winW = (int)(Width * scaling);
            int winH = (int)(Height * scaling);
            
            int x = e.Point.X;
            int y = e.Point.Y;
            
            ProcessSnappedAxis(e.Point.X, ref _snapHoldX, ref _snapAccumX, ref _snapDirX, ref _snapCooldownX, out x);
            ProcessSnappedAxis(e.Point.Y, ref _snapHoldY, ref _snapAccumY, ref _snapDirY, ref _snapCooldownY, out y);
            
            bool processX = (_snapHoldX == int.MinValue) && !_snapCooldownX;
            bool processY = (_snapHoldY == int.MinValue) && !_snapCooldownY;
            
            // A cooldown may have been set just now by ProcessSnappedAxis, so the axis can be
            // freed in the same event if its edges are already clear of every target.
            if (_snapCooldownX || _snapCooldownY)
            {
                ClearCooldownIfFar(x, y, winW, winH);
                if (!_snapCooldownX && _snapHoldX == int.MinValue) processX = true;
                if (!_snapCooldownY && _snapHoldY == int.MinValue) processY = true;
            }
            
            if (processX || processY)
            {
                // One more than SnapThreshold, so an edge snaps only when it is 16 pixels or less
                // from a target.
                int bestSnapX = 17;
                int bestSnapY = 17;
                int finalX = x;
                int finalY = y;
                
                foreach (var target in GetSnapTargets())
                {
                    if (processX)
                    {
                        int edgeL = x;
                        int edgeR = x + winW;
                        TrySnapAxis(edgeL, target.X, ref finalX, ref bestSnapX, 0);
                        // Aligning the right edge means moving the left to target minus width;
                        // with target.X 1000 and winW 300, finalX becomes 700.
                        TrySnapAxis(edgeR, target.X, ref finalX, ref bestSnapX, -winW);
                        TrySnapAxis(edgeL, target.Right, ref finalX, ref bestSnapX, 0);
                        TrySnapAxis(edgeR, target.Right, ref finalX, ref bestSnapX, -winW);
                    }
                    
                    if (processY)
                    {
                        int edgeT = y;
                        int edgeB = y + winH;
                        TrySnapAxis(edgeT, target.Y, ref finalY, ref bestSnapY, 0);
                        TrySnapAxis(edgeB, target.Y, ref finalY, ref bestSnapY, -winH);
                        TrySnapAxis(edgeT, target.Bottom, ref finalY, ref bestSnapY, 0);
                        TrySnapAxis(edgeB, target.Bottom, ref finalY, ref bestSnapY, -winH);
                    }
                }
                
                // An edge that is already exactly on a target leaves finalX equal to x, so no hold
                // is recorded in that case.
                if (finalX != x) {
                    x = finalX;
                    _snapHoldX = finalX;
                    _snapAccumX = 0;
                    _snapDirX = 0;
                }
                if (finalY != y) {
                    y = finalY;
                    _snapHoldY = finalY;
                    _snapAccumY = 0;
                    _snapDirY = 0;
                }
            }
            
            var newPos = new PixelPoint(x, y);
            // Position is written only when snapping changed it, and the flag keeps that write
            // from running this handler again.
            if (newPos != e.Point)
            {
                _syncingFromWindow = true;
                Position = newPos;
                _syncingFromWindow = false;
            }
            
            // The session stores the final, possibly snapped, position rather than the raw drag
            // point.
            if (DataContext is RtspCameraSession session)
            {
                var p = Position;
                session.X = p.X;
                session.Y = p.Y;
            }
        }

        /// <summary>
        /// For a held axis, keeps returning the hold until drag exceeds 24; from a hold at 100, raw
        /// 110 adds 10 and stays at 100, and raw 115 brings the total to 25 and releases with
        /// cooldown.
        /// </summary>
        private static void ProcessSnappedAxis(int rawPos, ref int snapHold, ref int accum, ref int dir, ref bool cooldown, out int outPos)
        {
            outPos = rawPos;
            if (snapHold == int.MinValue) return;

            int delta = rawPos - snapHold;
            if (delta == 0) return;

            int deltaSign = Math.Sign(delta);
            if (deltaSign != dir)
            {
                accum = 0;
                dir = deltaSign;
            }

            accum += Math.Abs(delta);
            if (accum > UnsnapThreshold)
            {
                snapHold = int.MinValue;
                accum = 0;
                dir = 0;
                cooldown = true;
            }
            else
            {
                outPos = snapHold;
            }
        }

        /// <summary>
        /// Clears an axis's cooldown only if none of its two edges is within SnapThreshold of any
        /// target edge on that axis.
        /// </summary>
        private void ClearCooldownIfFar(int x, int y, int winW, int winH)
        {
            bool clearX = true;
            bool clearY = true;
            
            foreach (var target in GetSnapTargets())
            {
                if (_snapCooldownX && clearX)
                {
                    int edgeL = x;
                    int edgeR = x + winW;
                    if (Math.Abs(edgeL - target.X) <= SnapThreshold ||
                        Math.Abs(edgeR - target.X) <= SnapThreshold ||
                        Math.Abs(edgeL - target.Right) <= SnapThreshold ||
                        Math.Abs(edgeR - target.Right) <= SnapThreshold)
                    {
                        clearX = false;
                    }
                }
                
                if (_snapCooldownY && clearY)
                {
                    int edgeT = y;
                    int edgeB = y + winH;
                    if (Math.Abs(edgeT - target.Y) <= SnapThreshold ||
                        Math.Abs(edgeB - target.Y) <= SnapThreshold ||
                        Math.Abs(edgeT - target.Bottom) <= SnapThreshold ||
                        Math.Abs(edgeB - target.Bottom) <= SnapThreshold)
                    {
                        clearY = false;
                    }
                }
            }
            
            if (_snapCooldownX && clearX) _snapCooldownX = false;
            if (_snapCooldownY && clearY) _snapCooldownY = false;
        }

        /// <summary>
        /// The strict comparison means the first candidate found keeps a tie against later ones at
        /// the same distance.
        /// </summary>
        private static void TrySnapAxis(int edge, int target, ref int snapVal, ref int bestDist, int offset = 0)
        {
            int dist = Math.Abs(edge - target);
            if (dist < bestDist)
            {
                bestDist = dist;
                snapVal = target + offset;
            }
        }
        
        /// <summary>
        /// Snap targets are the working area of the screen holding this window and, when there is
        /// an owner window, the owner's bounds converted to pixels.
        /// </summary>
        private List<PixelRect> GetSnapTargets()
        {
            var targets = new List<PixelRect>();
            var screen = Screens.ScreenFromWindow(this);
            if (screen != null) targets.Add(screen.WorkingArea);
            
            if (Owner is Window owner)
            {
                double s = owner.RenderScaling;
                targets.Add(new PixelRect(owner.Position.X, owner.Position.Y, (int)(owner.Width * s), (int)(owner.Height * s)));
            }
            
            return targets;
        }
        
        private void OnSizeChanged(object? sender, SizeChangedEventArgs e)
        {
            if (_syncingFromWindow) return;
            
            if (DataContext is RtspCameraSession session)
            {
                // Size is stored in device-independent units, matching how OnDataContextChanged
                // applies it back to Width and Height.
                session.Width = e.NewSize.Width;
                session.Height = e.NewSize.Height;
            }
        }
        
        private void OnWindowClosing(object? sender, WindowClosingEventArgs e)
        {
            // Closing the window marks the session as no longer undocked.
            if (DataContext is RtspCameraSession session && session.IsUndocked)
            {
                session.IsUndocked = false;
            }
        }
    }
}
