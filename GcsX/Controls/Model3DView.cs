/*
 * Draws a GLB model with a transparent background inside an Avalonia OpenGL control, using GPU
 * skinning and procedural body motions. OnOpenGlInit loads the file once, compiles one shader
 * program and uploads per-primitive vertex buffers, material textures and a bone-matrix texture. A
 * DispatcherTimer ticking about every 33 ms advances the spin angle, the baked-clip time and the
 * motion time, then requests a frame. Each OnOpenGlRender builds the camera and model matrices and
 * asks ComputeMotion for a whole-body transform and per-joint rotations. It then uploads the joint
 * palette and draws every primitive. GL handles belong to the control and are freed in
 * OnOpenGlDeinit, while the parsed model is kept for the next init.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.OpenGL;
using Avalonia.OpenGL.Controls;
using Avalonia.Threading;
using GcsX.Services;

namespace GcsX.Controls
{
    /// <summary>3D GLB 마스코트. OpenGlControlBase에 GL 직접 호출 + 스키닝.</summary>
    public class Model3DView : OpenGlControlBase
    {
        /// <summary>
        /// Read only by EnsureModelLoaded, which runs once because of _loadTried. A path assigned
        /// after the first GL init therefore does not load another model.
        /// </summary>
        public static readonly StyledProperty<string> ModelPathProperty =
            AvaloniaProperty.Register<Model3DView, string>(nameof(ModelPath), null);

        /// <summary>
        /// While true, each timer tick adds 0.6 to _angle, which is in degrees. That is about 18
        /// degrees per second, or one full turn in roughly 20 seconds.
        /// </summary>
        public static readonly StyledProperty<bool> AutoRotateProperty =
            AvaloniaProperty.Register<Model3DView, bool>(nameof(AutoRotate), true);

        /// <summary>
        /// Plays the model's own clip only when the model reports an animation with a positive
        /// duration (see AnimateBaked). Otherwise this flag has no effect.
        /// </summary>
        public static readonly StyledProperty<bool> AutoAnimateProperty =
            AvaloniaProperty.Register<Model3DView, bool>(nameof(AutoAnimate), false);

        /// <summary>
        /// Chooses the procedural motion in ComputeMotion. Dragging and a running one-shot wave
        /// take priority over it.
        /// </summary>
        public static readonly StyledProperty<MascotMotion> MotionModeProperty =
            AvaloniaProperty.Register<Model3DView, MascotMotion>(nameof(MotionMode), MascotMotion.None);

        /// <summary>
        /// Degrees. This is added to the auto-rotation angle before conversion to radians, so it
        /// shifts the spin instead of replacing it.
        /// </summary>
        public static readonly StyledProperty<double> YawOffsetProperty =
            AvaloniaProperty.Register<Model3DView, double>(nameof(YawOffset), 0);
        public static readonly StyledProperty<double> PitchOffsetProperty =
            AvaloniaProperty.Register<Model3DView, double>(nameof(PitchOffset), 0);
        public static readonly StyledProperty<double> RollOffsetProperty =
            AvaloniaProperty.Register<Model3DView, double>(nameof(RollOffset), 0);
        /// <summary>
        /// Clamped to 0.1..10 at render time and multiplied with _fitScale. A value of 0 or a
        /// negative value therefore still draws at one tenth of the fitted size.
        /// </summary>
        public static readonly StyledProperty<double> UserScaleProperty =
            AvaloniaProperty.Register<Model3DView, double>(nameof(UserScale), 1.0);

        /// <summary>
        /// Shared empty joint-override map. Passing it to the pose methods gives the rest pose. It
        /// is never written, so one instance serves every call.
        /// </summary>
        private static readonly Dictionary<int, float[]> _emptyPose = new Dictionary<int, float[]>();
        public string ModelPath { get => GetValue(ModelPathProperty); set => SetValue(ModelPathProperty, value); }
        public bool AutoRotate { get => GetValue(AutoRotateProperty); set => SetValue(AutoRotateProperty, value); }
        public bool AutoAnimate { get => GetValue(AutoAnimateProperty); set => SetValue(AutoAnimateProperty, value); }
        /// <summary>모션 모드 — 바인딩 갱신.</summary>
        public MascotMotion MotionMode { get => GetValue(MotionModeProperty); set => SetValue(MotionModeProperty, value); }
        /// <summary>사용자 보정(방향/기울기/롤 — 도 단위).</summary>
        public double YawOffset { get => GetValue(YawOffsetProperty); set => SetValue(YawOffsetProperty, value); }
        public double PitchOffset { get => GetValue(PitchOffsetProperty); set => SetValue(PitchOffsetProperty, value); }
        public double RollOffset { get => GetValue(RollOffsetProperty); set => SetValue(RollOffsetProperty, value); }
        public double UserScale { get => GetValue(UserScaleProperty); set => SetValue(UserScaleProperty, value); }

        /// <summary>
        /// Only redraws or restarts the timer. No GL work happens here, because GL calls must run
        /// on the GL thread inside the OpenGlControlBase callbacks.
        /// </summary>
        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);

            if (change.Property == PitchOffsetProperty || change.Property == YawOffsetProperty ||
                change.Property == RollOffsetProperty || change.Property == UserScaleProperty)
            {
                RequestNextFrameRendering();
            }
            else if (change.Property == MotionModeProperty ||
                     change.Property == AutoRotateProperty || change.Property == AutoAnimateProperty)
            {
                // Starts the timer only if something now needs frames. When flags are turned off,
                // the timer is not stopped here; the tick handler stops it once NeedsFrames turns
                // false.
                EnsureTimer();
                RequestNextFrameRendering();
            }
        }

        /// <summary>
        /// Stays null when the path is missing or loading throws. Render then clears to transparent
        /// and returns early.
        /// </summary>
        private GlbModel _model;
        private bool _loadTried;
        /// <summary>
        /// One entry per uploaded primitive that has positions and indices. The order matches the
        /// model's primitive list with empty ones skipped.
        /// </summary>
        private readonly List<GlPrim> _prims = new List<GlPrim>();
        /// <summary>
        /// Keyed by image index. A value of 0 records a failed or empty image, so the decode is not
        /// attempted again for another primitive that uses it.
        /// </summary>
        private readonly Dictionary<int, int> _textures = new Dictionary<int, int>();
        private int _program;
        /// <summary>
        /// Uniform locations resolved after linking. A name the linker dropped gives -1, which GL
        /// silently ignores in glUniform calls.
        /// </summary>
        private int _uViewProj, _uModel, _uColor, _uLightDir, _uBoneTex, _uSkinned, _uHasTex, _uTex;
        private float _angle;
        /// <summary>
        /// Seconds into the baked clip, kept inside 0..AnimationDuration by the tick handler.
        /// </summary>
        private float _animTime;
        /// <summary>
        /// Seconds of motion time, advanced by 0.033 per tick and never wrapped. Every procedural
        /// pose and the one-shot deadline are measured on this clock.
        /// </summary>
        private float _motionTime;
        /// <summary>
        /// Scales the model so its largest bounding-box side becomes 1.2 units. It defaults to 1
        /// for a degenerate box.
        /// </summary>
        private float _fitScale = 1f;
        private DispatcherTimer _timer;
        /// <summary>
        /// Bounding-box centre. The model matrix translates by its negative so rotation and scaling
        /// pivot about it.
        /// </summary>
        private float _cx, _cy, _cz;
        // GPU 스키닝 — 팔레트를 파라미터(uniform)로 보내지 않고, 본행렬을 텍스처로 올려 버텍스 셰이더가 직접 읽는다.
        private int _boneTex;
        /// <summary>
        /// Number of rows in the bone texture. It is fixed at upload time and bounds how many joint
        /// matrices UploadBones copies.
        /// </summary>
        private int _boneJointCount;
        /// <summary>
        /// Staging array of 16 floats per joint, reused every frame so no per-frame allocation is
        /// needed.
        /// </summary>
        private float[] _boneBuf = Array.Empty<float>();
        private MascotMotion _oneShot = MascotMotion.None;
        /// <summary>
        /// Value of _motionTime at which the one-shot motion ends.
        /// </summary>
        private float _oneShotUntil;
        private bool _dragging;
        /// <summary>
        /// Average foot position of the rest pose. It is computed lazily on the first foot-planted
        /// frame and then reused.
        /// </summary>
        private float[] _restFootPos;
        /// <summary>
        /// Set by ComputeMotion each frame. Only the wave motion turns it on.
        /// </summary>
        private bool _wantFootPlant;

        // GL 함수 포인터(매 프레임 GetProcAddress를 부르지 않도록 1회 캐시).
        private Uniform3fDel _uniform3f;
        private Uniform4fDel _uniform4f;
        private Uniform1iDel _uniform1i;
        private BlendFuncDel _blendFunc;

        // GL 상수(Avalonia.OpenGL.GlConsts에 없는 항목 — 단일 출처로 이름 있는 상수화)
        private const int GL_UNSIGNED_INT_ = 0x1405;
        private const int GL_TEXTURE_WRAP_S = 0x2802;
        private const int GL_TEXTURE_WRAP_T = 0x2803;
        private const int GL_REPEAT = 0x2901;
        private const int GL_BLEND_ = 0x0BE2;
        private const int GL_SRC_ALPHA_ = 0x0302;
        private const int GL_ONE_MINUS_SRC_ALPHA_ = 0x0303;
        // 텍스처/샘플러 상수(Avalonia GlConsts에 없는 항목만 — GL_TEXTURE0~2D/RGBA는 GlConsts의 값을 대신 사용)
        private const int GL_RGBA32F_ = 0x8814;
        private const int GL_TEXTURE1_ = 0x84C1;
        private const int GL_NEAREST_ = 0x2600;
        private const int GL_CLAMP_TO_EDGE_ = 0x812F;

        private bool _renderLogged; // 첫 프레임 진단 로그 1회

        /// <summary>GL 컨텍스트가 준비될 때 모델·셰이더를 만든다(GL 스레드에서 호출).</summary>
        protected override void OnOpenGlInit(GlInterface gl)
        {
            // Any exception from load, shader build or upload is logged and swallowed. The timer
            // and first frame are still requested, and render then bails out on a zero program, no
            // primitives or a null model.
            try
            {
                EnsureModelLoaded();
                BuildProgram(gl);
                UploadModel(gl);
                string ver = "?";
                // Some drivers may throw or return null here. The log then shows "?" and init
                // carries on.
                try { ver = gl.GetString(GlConsts.GL_VERSION) ?? "?"; } catch { }
                MascotModelProvider.Log($"GL init: version='{ver}' program={_program} prims={_prims.Count} boneTex={_boneTex}");
            }
            catch (Exception ex)
            {
                MascotModelProvider.Log("GL init EXCEPTION: " + ex.GetType().Name + ": " + ex.Message);
            }
            // The timer is started only after GL resources exist, so no tick ever requests a
            // render before the program is built.
            EnsureTimer();
            RequestNextFrameRendering();
        }

        /// <summary>AutoAnimate이고 모델에 베이크된 애니메이션 클립이 있으면 타이머(~30fps)로 클립 시간을 진행한다.</summary>
        private bool AnimateBaked => AutoAnimate && _model != null && _model.HasAnimation && _model.AnimationDuration > 0;
        /// <summary>
        /// True while anything changes over time. A one-shot counts until _motionTime reaches
        /// _oneShotUntil, which lets the tick handler stop the timer by itself afterwards.
        /// </summary>
        private bool NeedsFrames => AutoRotate || AnimateBaked || MotionMode != MascotMotion.None || _oneShotUntil > _motionTime;

        private void EnsureTimer()
        {
            // Without this, a static view would keep a timer running and re-render about 30 times
            // a second for nothing.
            if (!NeedsFrames) return;
            // Reuse the existing timer so a second Tick handler is never attached. Stacked
            // handlers would double the speed of every motion.
            if (_timer != null)
            {
                if (!_timer.IsEnabled) _timer.Start();
                return;
            }
            // 33 ms gives roughly 30 frames per second. The per-tick steps below (0.6 degrees,
            // 0.033 s) assume this interval rather than measuring real elapsed time.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
            _timer.Tick += (_, _) =>
            {
                if (AutoRotate) _angle += 0.6f;
                if (AnimateBaked)
                {
                    // The clip wraps by subtracting its duration once. For example, with a 2.0 s
                    // clip, 2.013 becomes 0.013, so playback loops without a jump.
                    _animTime += 0.033f;
                    if (_animTime > _model.AnimationDuration) _animTime -= _model.AnimationDuration;
                }
                // Motion time always advances, even when AutoRotate and the baked clip are off, so
                // procedural poses and one-shot deadlines keep moving.
                _motionTime += 0.033f;
                RequestNextFrameRendering();
                // Checked after the increment, so the last tick of a one-shot still renders a
                // frame before the timer stops.
                if (!NeedsFrames) _timer.Stop();
            };
            _timer.Start();
        }

        /// <summary>
        /// Frees every GL object this control created, and zeroes the handles that OnOpenGlInit
        /// tests again. _model and _loadTried are left alone, so a later init re-uploads the same
        /// model without reading the file again.
        /// </summary>
        protected override void OnOpenGlDeinit(GlInterface gl)
        {
            _timer?.Stop();
            _timer = null;
            foreach (var p in _prims)
            {
                if (p.Vbo != 0) gl.DeleteBuffer(p.Vbo);
                if (p.Nbo != 0) gl.DeleteBuffer(p.Nbo);
                if (p.Ubo != 0) gl.DeleteBuffer(p.Ubo);
                if (p.Jbo != 0) gl.DeleteBuffer(p.Jbo);
                if (p.Wbo != 0) gl.DeleteBuffer(p.Wbo);
                if (p.Ebo != 0) gl.DeleteBuffer(p.Ebo);
                if (p.Vao != 0) gl.DeleteVertexArray(p.Vao);
            }
            _prims.Clear();
            // Cached failures are stored as 0 and are skipped here, because 0 is not a texture
            // name.
            foreach (int t in _textures.Values) { if (t != 0) gl.DeleteTexture(t); }
            _textures.Clear();
            if (_boneTex != 0) { gl.DeleteTexture(_boneTex); _boneTex = 0; }
            if (_program != 0) { gl.DeleteProgram(_program); _program = 0; }
        }

        private void EnsureModelLoaded()
        {
            // Runs at most once per control, even when the load fails. A failed path is therefore
            // not retried on the next GL init.
            if (_loadTried) return;
            _loadTried = true;
            try
            {
                string path = ModelPath;
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    _model = GlbModel.Load(path);
                    // Centre of the axis-aligned bounds, used as the rotation pivot.
                    _cx = (_model.MinX + _model.MaxX) / 2f;
                    _cy = (_model.MinY + _model.MaxY) / 2f;
                    _cz = (_model.MinZ + _model.MaxZ) / 2f;
                    float size = Math.Max(_model.MaxX - _model.MinX,
                                          Math.Max(_model.MaxY - _model.MinY, _model.MaxZ - _model.MinZ));
                    // For example, bounds of 2 x 1 x 0.5 give size 2 and a fit scale of 0.6, so
                    // the longest side is 1.2 units. Near-zero sizes keep scale 1 to avoid a huge
                    // multiplier.
                    _fitScale = size > 0.0001f ? 1.2f / size : 1f;
                    int np = _model.Primitives.Count;
                    MascotModelProvider.Log($"model loaded: {path} prims={np} joints={_model.JointCount} skinned={_model.IsSkinned}");
                }
                else MascotModelProvider.Log($"model NOT loaded: path='{path}' exists={!string.IsNullOrEmpty(path) && File.Exists(path)}");
            }
            catch (Exception ex)
            {
                MascotModelProvider.Log("model load EXCEPTION: " + ex.GetType().Name + ": " + ex.Message);
                _model = null;
            }
        }

        private void BuildProgram(GlInterface gl)
        {
            // GLSL ES 3.00 and GLSL 3.30 core both support layout locations, in/out and
            // texelFetch, so the same shader body works on both profiles.
            string version = GlVersion.Type == GlProfileType.OpenGLES ? "300 es" : "330 core";
            // 조명 보간/알파는 highp — OpenGLES의 기본 mediump는 정밀도가 낮아 보간이 각져 뭉치고
            // 반투명 옷이 투명/검게 보이는 아티팩트를 만든다.
            // 스키닝: 각 정점은 관절 4개(joints) + 가중치(weights)를 갖고, 버텍스 셰이더가 팔레트 행렬의 가중합으로 정점을 변형한다.
            // 팔레트 행렬은 본행렬 텍스처(u_boneTex: 4×N RGBA32F = 1행당 1본)에서 직접 읽는다.
            string vs = "#version " + version + "\n"
                + "precision highp float;\n"
                + "precision highp sampler2D;\n"
                + "layout(location=0) in vec3 aPos;\n"
                + "layout(location=1) in vec3 aNormal;\n"
                + "layout(location=2) in vec4 aJoints;\n"
                + "layout(location=3) in vec4 aWeights;\n"
                + "layout(location=4) in vec2 aUV;\n"
                + "uniform mat4 uViewProj;\n"
                + "uniform mat4 uModel;\n"
                + "uniform sampler2D uBoneTex; // 4 x jointCount, RGBA32F, 각 행=관절 하나의 4열(column-major)\n"
                + "uniform int uSkinned;\n"
                + "out vec3 vN;\n"
                + "out vec2 vUV;\n"
                + "mat4 getBone(int j) {\n"
                + "    return mat4(\n"
                + "        texelFetch(uBoneTex, ivec2(0, j), 0),\n"
                + "        texelFetch(uBoneTex, ivec2(1, j), 0),\n"
                + "        texelFetch(uBoneTex, ivec2(2, j), 0),\n"
                + "        texelFetch(uBoneTex, ivec2(3, j), 0));\n"
                + "}\n"
                + "void main() {\n"
                + "    mat4 skin = mat4(1.0);\n"
                + "    if (uSkinned == 1) {\n"
                + "        skin = aWeights.x * getBone(int(aJoints.x))\n"
                + "             + aWeights.y * getBone(int(aJoints.y))\n"
                + "             + aWeights.z * getBone(int(aJoints.z))\n"
                + "             + aWeights.w * getBone(int(aJoints.w));\n"
                + "    }\n"
                + "    vec4 wp = uModel * skin * vec4(aPos, 1.0);\n"
                + "    vN = mat3(uModel) * mat3(skin) * aNormal;\n"
                + "    vUV = aUV;\n"
                + "    gl_Position = uViewProj * wp;\n"
                + "}";

            // Lighting is a Lambert term raised to a 0.4 floor: shade = 0.4 + 0.6 * max(dot(n, L),
            // 0). A face pointing at the light gets 1.0, and one facing away keeps 0.4 instead of
            // going black.
            string fs = "#version " + version + "\n"
                + "precision highp float;\n"
                + "in vec3 vN;\n"
                + "in vec2 vUV;\n"
                + "uniform vec4 uColor;\n"
                + "uniform vec3 uLightDir;\n"
                + "uniform int uHasTex;\n"
                + "uniform sampler2D uTex;\n"
                + "out vec4 fragColor;\n"
                + "void main() {\n"
                + "    vec3 n = normalize(vN);\n"
                + "    float diff = max(dot(n, normalize(uLightDir)), 0.0);\n"
                + "    float shade = 0.4 + 0.6 * diff;\n"
                + "    vec4 base = uColor;\n"
                + "    if (uHasTex == 1) base = texture(uTex, vUV) * uColor;\n"
                + "    if (base.a < 0.1) discard; // 완전 투명만 제거(머리카락 판 배경 등). 반투명 옷은 블렌딩으로 유지\n"
                + "    fragColor = vec4(base.rgb * shade, base.a);\n"
                + "}";

            // Compile and link results are not queried. A failed build shows up only as a program
            // that draws nothing.
            int vsId = gl.CreateShader(GlConsts.GL_VERTEX_SHADER);
            gl.ShaderSourceString(vsId, vs);
            gl.CompileShader(vsId);
            int fsId = gl.CreateShader(GlConsts.GL_FRAGMENT_SHADER);
            gl.ShaderSourceString(fsId, fs);
            gl.CompileShader(fsId);
            _program = gl.CreateProgram();
            gl.AttachShader(_program, vsId);
            gl.AttachShader(_program, fsId);
            gl.LinkProgram(_program);
            // Deleting after linking is allowed. GL keeps the shaders alive while they stay
            // attached to the program.
            gl.DeleteShader(vsId);
            gl.DeleteShader(fsId);

            // Looked up once after linking. The names must match the uniform declarations in the
            // shader strings above.
            _uViewProj = gl.GetUniformLocationString(_program, "uViewProj");
            _uModel = gl.GetUniformLocationString(_program, "uModel");
            _uColor = gl.GetUniformLocationString(_program, "uColor");
            _uLightDir = gl.GetUniformLocationString(_program, "uLightDir");
            _uBoneTex = gl.GetUniformLocationString(_program, "uBoneTex");
            _uSkinned = gl.GetUniformLocationString(_program, "uSkinned");
            _uHasTex = gl.GetUniformLocationString(_program, "uHasTex");
            _uTex = gl.GetUniformLocationString(_program, "uTex");

            // These entry points are fetched by hand. When one is not found, its delegate stays
            // null, and each use goes through ?.Invoke, so the matching uniform or blend call is
            // just skipped.
            IntPtr p3 = gl.GetProcAddress("glUniform3f");
            if (p3 != IntPtr.Zero) _uniform3f = Marshal.GetDelegateForFunctionPointer<Uniform3fDel>(p3);
            IntPtr p4 = gl.GetProcAddress("glUniform4f");
            if (p4 != IntPtr.Zero) _uniform4f = Marshal.GetDelegateForFunctionPointer<Uniform4fDel>(p4);
            IntPtr pi = gl.GetProcAddress("glUniform1i");
            if (pi != IntPtr.Zero) _uniform1i = Marshal.GetDelegateForFunctionPointer<Uniform1iDel>(pi);
            IntPtr pb = gl.GetProcAddress("glBlendFunc");
            if (pb != IntPtr.Zero) _blendFunc = Marshal.GetDelegateForFunctionPointer<BlendFuncDel>(pb);
        }

        /// <summary>텍스처 핸들을 만든다(RGBA8 업로드, GL 스레드). 알파는 실제 알파를 유지(블렌딩).</summary>
        private unsafe int GetOrCreateTexture(GlInterface gl, int imageIndex)
        {
            // An out-of-range index or a missing model returns 0. The caller treats 0 as
            // "untextured".
            if (_model == null || imageIndex < 0 || imageIndex >= _model.Images.Count) return 0;
            // Cache hits include earlier failures, which return 0 without decoding again.
            if (_textures.TryGetValue(imageIndex, out int cached)) return cached;

            int id = 0;
            try
            {
                byte[] png = _model.Images[imageIndex];
                // An empty image byte array is cached as a failure and does not reach the decoder.
                if (png.Length == 0) { _textures[imageIndex] = 0; return 0; }
                using SkiaSharp.SKBitmap bmp = SkiaSharp.SKBitmap.Decode(png);
                if (bmp == null) { _textures[imageIndex] = 0; return 0; }
                using SkiaSharp.SKBitmap rgba = bmp.ColorType == SkiaSharp.SKColorType.Rgba8888
                    ? bmp
                    : bmp.Copy(SkiaSharp.SKColorType.Rgba8888);
                // The bitmap has been converted to RGBA8888, so its pixel bytes match the GL_RGBA
                // / GL_UNSIGNED_BYTE upload below.
                int w = rgba.Width, h = rgba.Height;
                Span<byte> pixels = rgba.GetPixelSpan();

                // The texture is bound only for the upload and unbound at the end, so texture unit
                // bindings used by render are not disturbed.
                id = gl.GenTexture();
                gl.BindTexture(GlConsts.GL_TEXTURE_2D, id);
                // The span is pinned so the GC cannot move the pixel memory while GL reads it
                // during TexImage2D.
                fixed (byte* pp = &pixels.GetPinnableReference())
                {
                    gl.TexImage2D(GlConsts.GL_TEXTURE_2D, 0, GlConsts.GL_RGBA, w, h, 0,
                        GlConsts.GL_RGBA, GlConsts.GL_UNSIGNED_BYTE, (IntPtr)pp);
                }
                // The minification filter is set to LINEAR because no mipmaps are generated. With
                // GL's default mipmap filter the texture would be incomplete and sample as black.
                gl.TexParameteri(GlConsts.GL_TEXTURE_2D, GlConsts.GL_TEXTURE_MIN_FILTER, GlConsts.GL_LINEAR);
                gl.TexParameteri(GlConsts.GL_TEXTURE_2D, GlConsts.GL_TEXTURE_MAG_FILTER, GlConsts.GL_LINEAR);
                // REPEAT lets UVs outside 0..1 tile instead of clamping to the border texels.
                gl.TexParameteri(GlConsts.GL_TEXTURE_2D, GL_TEXTURE_WRAP_S, GL_REPEAT);
                gl.TexParameteri(GlConsts.GL_TEXTURE_2D, GL_TEXTURE_WRAP_T, GL_REPEAT);
                gl.BindTexture(GlConsts.GL_TEXTURE_2D, 0);
            }
            catch (Exception)
            {
                id = 0;
            }
            _textures[imageIndex] = id;
            return id;
        }

        private void UploadModel(GlInterface gl)
        {
            // With no model nothing is uploaded, so _prims stays empty and render exits early.
            if (_model == null) return;
            foreach (var pr in _model.Primitives)
            {
                // Primitives with no vertices or no indices are skipped so DrawElements never gets
                // a zero-length buffer.
                if (pr.Positions.Length == 0 || pr.Indices.Length == 0) continue;
                GlPrim gp = new GlPrim { IndexCount = pr.Indices.Length, Color = pr.BaseColor };

                // The VAO is bound first, so every attribute pointer and the element buffer below
                // are recorded into it. Render then only needs to bind the VAO.
                gp.Vao = gl.GenVertexArray();
                gl.BindVertexArray(gp.Vao);

                gp.Vbo = gl.GenBuffer();
                gl.BindBuffer(GlConsts.GL_ARRAY_BUFFER, gp.Vbo);
                unsafe
                {
                    fixed (float* pp = pr.Positions)
                        gl.BufferData(GlConsts.GL_ARRAY_BUFFER, pr.Positions.Length * sizeof(float), (IntPtr)pp, GlConsts.GL_STATIC_DRAW);
                }
                // Attribute locations 0..4 must match the layout(location=N) declarations in the
                // vertex shader. Positions are tightly packed 3 floats, a stride of 12 bytes.
                gl.VertexAttribPointer(0, 3, GlConsts.GL_FLOAT, 0, 12, IntPtr.Zero);
                gl.EnableVertexAttribArray(0);

                // When the normal count differs from the position count, positions stand in as
                // normals. This keeps attribute 1 filled, and the lighting then comes from the
                // direction out of the model origin.
                var normals = pr.Normals.Length == pr.Positions.Length ? pr.Normals : pr.Positions;
                gp.Nbo = gl.GenBuffer();
                gl.BindBuffer(GlConsts.GL_ARRAY_BUFFER, gp.Nbo);
                unsafe
                {
                    fixed (float* pn = normals)
                        gl.BufferData(GlConsts.GL_ARRAY_BUFFER, normals.Length * sizeof(float), (IntPtr)pn, GlConsts.GL_STATIC_DRAW);
                }
                gl.VertexAttribPointer(1, 3, GlConsts.GL_FLOAT, 0, 12, IntPtr.Zero);
                gl.EnableVertexAttribArray(1);

                // UV + 텍스처(UV와 이미지가 있는 프리미티브만)
                if (pr.UVs.Length != 0 && pr.ImageIndex >= 0)
                {
                    // Attribute 4 is set only for textured primitives. Untextured ones draw with
                    // uHasTex = 0, so the shader never uses vUV for them.
                    gp.Ubo = gl.GenBuffer();
                    gl.BindBuffer(GlConsts.GL_ARRAY_BUFFER, gp.Ubo);
                    unsafe
                    {
                        fixed (float* pu = pr.UVs)
                            gl.BufferData(GlConsts.GL_ARRAY_BUFFER, pr.UVs.Length * sizeof(float), (IntPtr)pu, GlConsts.GL_STATIC_DRAW);
                    }
                    // UVs are 2 floats per vertex, a stride of 8 bytes.
                    gl.VertexAttribPointer(4, 2, GlConsts.GL_FLOAT, 0, 8, IntPtr.Zero);
                    gl.EnableVertexAttribArray(4);
                    gp.TextureId = GetOrCreateTexture(gl, pr.ImageIndex);
                }

                // 스킨 프리미티브(본 가중치 + 스킨 인덱스)면 스키닝에 사용
                if (pr.Joints.Length > 0 && pr.Weights.Length == pr.Joints.Length && pr.SkinIndex >= 0)
                {
                    // Skinning needs 4 joint indices and 4 weights per vertex, hence the
                    // equal-length check. Otherwise the primitive is drawn unskinned with uSkinned
                    // = 0.
                    gp.Skinned = true;
                    gp.SkinIndex = pr.SkinIndex;
                    float[] jf = new float[pr.Joints.Length];
                    for (int i = 0; i < jf.Length; i++) jf[i] = pr.Joints[i]; // 정수 관절 → float (셰이더 int(aJoints.x)로 단순화)
                    gp.Jbo = gl.GenBuffer();
                    gl.BindBuffer(GlConsts.GL_ARRAY_BUFFER, gp.Jbo);
                    unsafe
                    {
                        fixed (float* pj = jf)
                            gl.BufferData(GlConsts.GL_ARRAY_BUFFER, jf.Length * sizeof(float), (IntPtr)pj, GlConsts.GL_STATIC_DRAW);
                    }
                    // Joints go up as floats and are read as vec4. The shader converts them back
                    // with int(), which is exact for any index below 2^24.
                    gl.VertexAttribPointer(2, 4, GlConsts.GL_FLOAT, 0, 16, IntPtr.Zero);
                    gl.EnableVertexAttribArray(2);
                    gp.Wbo = gl.GenBuffer();
                    gl.BindBuffer(GlConsts.GL_ARRAY_BUFFER, gp.Wbo);
                    unsafe
                    {
                        fixed (float* pw = pr.Weights)
                            gl.BufferData(GlConsts.GL_ARRAY_BUFFER, pr.Weights.Length * sizeof(float), (IntPtr)pw, GlConsts.GL_STATIC_DRAW);
                    }
                    gl.VertexAttribPointer(3, 4, GlConsts.GL_FLOAT, 0, 16, IntPtr.Zero);
                    gl.EnableVertexAttribArray(3);
                }

                // The element-array binding is part of the VAO state. It must happen while the VAO
                // is still bound, or the VAO would draw with no index buffer.
                gp.Ebo = gl.GenBuffer();
                gl.BindBuffer(GlConsts.GL_ELEMENT_ARRAY_BUFFER, gp.Ebo);
                unsafe
                {
                    fixed (uint* pi = pr.Indices)
                        gl.BufferData(GlConsts.GL_ELEMENT_ARRAY_BUFFER, pr.Indices.Length * sizeof(uint), (IntPtr)pi, GlConsts.GL_STATIC_DRAW);
                }

                // Unbinding the VAO keeps later buffer binds (the next primitive, textures) from
                // changing this primitive's recorded state.
                gl.BindVertexArray(0);
                _prims.Add(gp);
            }

            // 본행렬 텍스처(GPU 스키닝): 팔레트 행렬은 파라미터(uniform)가 아니라 텍스처로 올린다.
            // 셰이더가 texelFetch로 4×N RGBA32F(1행당 1본, 텍셀 하나 = 1열)를 읽어 mat4를 재구성한다.
            // 텍스처 유닛 1을 쓴다(유닛 0은 머티리얼 텍스처).
            if (_model.IsSkinned && _model.JointCount > 0)
            {
                // The palette size comes from the model's joint count. Each joint takes one row of
                // 4 RGBA texels, 16 floats.
                _boneJointCount = _model.JointCount;
                _boneBuf = new float[_boneJointCount * 16];
                _boneTex = gl.GenTexture();
                gl.BindTexture(GlConsts.GL_TEXTURE_2D, _boneTex);
                // Storage is allocated with no data here. UploadBones fills it every frame.
                gl.TexImage2D(GlConsts.GL_TEXTURE_2D, 0, GL_RGBA32F_, 4, _boneJointCount, 0,
                    GlConsts.GL_RGBA, GlConsts.GL_FLOAT, IntPtr.Zero);
                // RGBA32F textures are not filterable on OpenGL ES 3.0, so NEAREST is needed to
                // keep the texture complete. texelFetch reads exact texels in any case.
                gl.TexParameteri(GlConsts.GL_TEXTURE_2D, GlConsts.GL_TEXTURE_MIN_FILTER, GL_NEAREST_);
                gl.TexParameteri(GlConsts.GL_TEXTURE_2D, GlConsts.GL_TEXTURE_MAG_FILTER, GL_NEAREST_);
                gl.TexParameteri(GlConsts.GL_TEXTURE_2D, GL_TEXTURE_WRAP_S, GL_CLAMP_TO_EDGE_);
                gl.TexParameteri(GlConsts.GL_TEXTURE_2D, GL_TEXTURE_WRAP_T, GL_CLAMP_TO_EDGE_);
                gl.BindTexture(GlConsts.GL_TEXTURE_2D, 0);
            }
        }

        protected override void OnOpenGlRender(GlInterface gl, int fbo)
        {
            // 논리 픽셀 → 물리 픽셀 (HiDPI에서 크기 확장)
            double scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1.0;
            // Bounds are in logical units, and the framebuffer uses physical pixels. For example,
            // 200 x 300 at a scaling of 1.5 gives a 300 x 450 viewport. Max(1) stops a collapsed
            // control from giving a zero viewport or a division by zero in the aspect ratio.
            int pw = Math.Max(1, (int)(Bounds.Width * scale));
            int ph = Math.Max(1, (int)(Bounds.Height * scale));
            // Only the first frame is logged, to record size and resource state without flooding
            // the log.
            if (!_renderLogged)
            {
                _renderLogged = true;
                MascotModelProvider.Log($"GL render#1: {pw}x{ph} program={_program} prims={_prims.Count} model={_model != null}");
            }

            gl.Viewport(0, 0, pw, ph);
            // Alpha 0 lets the window content show through around the model.
            gl.ClearColor(0f, 0f, 0f, 0f);
            gl.Clear(GlConsts.GL_COLOR_BUFFER_BIT | GlConsts.GL_DEPTH_BUFFER_BIT);
            gl.Enable(GlConsts.GL_DEPTH_TEST);
            gl.Enable(GL_BLEND_);
            // Standard alpha blending, so semi-transparent materials that survive the discard
            // threshold mix with what is behind them.
            _blendFunc?.Invoke(GL_SRC_ALPHA_, GL_ONE_MINUS_SRC_ALPHA_);

            // The clear above still runs on this early return, so a failed init shows an empty
            // transparent area instead of stale pixels.
            if (_program == 0 || _prims.Count == 0 || _model == null) return;

            float aspect = (float)pw / ph;
            // 45-degree vertical field of view, near plane 0.1, far plane 100. The camera sits at
            // the origin and the model is pushed 3 units down -Z. With a fit size of 1.2, the
            // model fills about half the view height.
            float[] proj = Perspective((float)(Math.PI / 4.0), aspect, 0.1f, 100f);
            float[] view = Translate(0, 0, -3f);
            float[] viewProj = Mul(proj, view);

            // 자동 회전 + 사용자 보정(방향/기울기/롤/스케일). 중심으로 옮기고 스케일한 뒤 회전하므로 모델 중심을 축으로 돈다.
            float yawRad = (float)((_angle + YawOffset) * (MathF.PI / 180f));
            float pitchRad = (float)(PitchOffset * (MathF.PI / 180f));
            float rollRad = (float)(RollOffset * (MathF.PI / 180f));
            // For example, a fit scale of 0.6 with UserScale 2 gives 1.2. A UserScale of 50 is
            // clamped to 10, which gives 6.
            float userS = _fitScale * (float)Math.Clamp(UserScale, 0.1, 10.0);
            // Translate is innermost, then scale, roll, pitch and yaw working outward. The model
            // is centred and sized before any rotation, so it spins in place about its
            // bounding-box centre.
            float[] model = Mul(
                RotateY(yawRad),
                Mul(RotateX(pitchRad),
                Mul(RotateZ(rollRad),
                Mul(Scale(userS),
                    Translate(-_cx, -_cy, -_cz)))));

            // bones may be null. UploadBones then falls back to the baked clip or the rest pose.
            var (moveMat, bones) = ComputeMotion(_motionTime);
            // The motion transform is applied outermost, so bobbing and sways move the already
            // oriented model in view space.
            if (moveMat != null) model = Mul(moveMat, model);

            // 발 고정: 휴식 포즈 대비 평균 발 위치의 이동량을 모델 회전으로 돌려 반대로 옮겨, 포즈 중에도 발이 제자리에 있게 한다.
            if (_wantFootPlant && bones != null && _model.IsSkinned && _model.HumanoidBones.Count > 0)
            {
                // The rest-pose foot average is computed once from the empty pose and cached.
                // Later frames compare the current pose against it.
                if (_restFootPos == null) _restFootPos = _model.AvgFootPos(_emptyPose);
                var f = _model.AvgFootPos(bones);
                // The model-space foot drift is scaled by the same userS as the mesh. For example,
                // a 0.1 drop in foot height with userS 0.6 becomes 0.06 world units.
                float dwx = (f[0] - _restFootPos[0]) * userS, dwy = (f[1] - _restFootPos[1]) * userS, dwz = (f[2] - _restFootPos[2]) * userS;
                var r = Mul(RotateY(yawRad), Mul(RotateX(pitchRad), RotateZ(rollRad)));
                // Rotates the drift vector by the yaw, pitch and roll matrix using column-major
                // indexing (columns at 0, 4 and 8), so the correction matches the model's current
                // orientation.
                float dx = r[0] * dwx + r[4] * dwy + r[8] * dwz;
                float dy = r[1] * dwx + r[5] * dwy + r[9] * dwz;
                float dz = r[2] * dwx + r[6] * dwy + r[10] * dwz;
                // Translating by the negative drift cancels it. In the example above, with no
                // rotation, the whole model moves up 0.06 so the feet stay on the same spot while
                // the knees bend.
                model = Mul(Translate(-dx, -dy, -dz), model);
            }

            gl.UseProgram(_program);
            SetMat4(gl, _uViewProj, viewProj);
            SetMat4(gl, _uModel, model);
            // Fixed light direction. The fragment shader normalises it, so only its direction
            // matters.
            _uniform3f?.Invoke(_uLightDir, 0.4f, 0.7f, 1f);
            // The material sampler reads unit 0 and the bone sampler reads unit 1. Both samplers
            // must point at different units or the shader would read one texture as both.
            _uniform1i?.Invoke(_uTex, 0);    // 샘플러 → 텍스처 유닛 0
            _uniform1i?.Invoke(_uBoneTex, 1);  // 본행렬 텍스처 → 텍스처 유닛 1

            // 스키닝: 본행렬 팔레트 텍스처(행별 1본, 4×N RGBA32F)를 준비한다.
            if (_boneTex != 0 && _model.IsSkinned)
                UploadBones(gl, bones);

            // Draw order follows the primitive order. The depth test is on and there is no
            // sorting, so how semi-transparent surfaces look depends on that order.
            foreach (var p in _prims)
            {
                _uniform4f?.Invoke(_uColor, p.Color[0], p.Color[1], p.Color[2], p.Color[3]);
                _uniform1i?.Invoke(_uSkinned, p.Skinned ? 1 : 0);
                // UploadBones leaves unit 1 active. Switching to unit 0 before binding keeps the
                // material texture from replacing the bone texture.
                if (p.TextureId != 0)
                {
                    gl.ActiveTexture(GlConsts.GL_TEXTURE0);
                    gl.BindTexture(GlConsts.GL_TEXTURE_2D, p.TextureId);
                    _uniform1i?.Invoke(_uHasTex, 1);
                }
                else
                {
                    _uniform1i?.Invoke(_uHasTex, 0);
                }
                gl.BindVertexArray(p.Vao);
                // Indices are 32-bit unsigned, matching the uint array uploaded into the element
                // buffer.
                gl.DrawElements(GlConsts.GL_TRIANGLES, p.IndexCount, GL_UNSIGNED_INT_, IntPtr.Zero);
            }
            gl.BindVertexArray(0);
        }

        /// <summary>본행렬 팔레트를 텍스처(4×N RGBA32F, 행별 1본 column-major)로 올린다(GL 스레드).</summary>
        private unsafe void UploadBones(GlInterface gl, Dictionary<int, float[]> bones)
        {
            // Unskinned models never get a bone texture, so this returns before touching GL.
            if (_model == null || _boneTex == 0 || _boneJointCount == 0) return;
            float[][] jm;
            // Priority order: a non-empty procedural pose first, then the baked clip, then the
            // rest pose from an empty override map. The palette is always taken from skin 0.
            if (bones != null && bones.Count > 0) jm = _model.ComputePosedJointMatrices(0, bones);
            else if (AnimateBaked) jm = _model.ComputeJointMatrices(0, _animTime);   // 베이크된 클립
            else jm = _model.ComputePosedJointMatrices(0, _emptyPose);                 // 휴식 포즈
            // Copies only as many matrices as both the result and the texture hold, so a
            // mismatched joint count cannot overrun _boneBuf.
            int n = Math.Min(jm.Length, _boneJointCount);
            for (int j = 0; j < n; j++) Array.Copy(jm[j], 0, _boneBuf, j * 16, 16);
            // Binding to unit 1 matches the uBoneTex sampler set to 1 in render. This leaves unit
            // 1 active for the draw loop.
            gl.ActiveTexture(GL_TEXTURE1_);
            gl.BindTexture(GlConsts.GL_TEXTURE_2D, _boneTex);
            // Re-specifies the whole 4 x N texture each frame, using the same size and format it
            // was allocated with. Each row holds one joint's four columns.
            fixed (float* pb = _boneBuf)
                gl.TexImage2D(GlConsts.GL_TEXTURE_2D, 0, GL_RGBA32F_, 4, _boneJointCount, 0,
                    GlConsts.GL_RGBA, GlConsts.GL_FLOAT, (IntPtr)pb);
        }

        /// <summary>원샷 모션 연출(인사) 트리거.</summary>
        public void TriggerWave(float seconds = 4f)
        {
            // The one-shot overrides the motion mode until _motionTime reaches _oneShotUntil. For
            // example, at motion time 10 the default 4 s wave runs until 14, which covers exactly
            // one WaveEnvelope cycle.
            _oneShot = MascotMotion.Wave;
            _oneShotUntil = _motionTime + seconds;
            // The timer is restarted because NeedsFrames is now true through _oneShotUntil, even
            // if every other motion is off.
            EnsureTimer();
            RequestNextFrameRendering();
        }

        public void SetDragging(bool on)
        {
            // While dragging, ComputeMotion forces the wave motion.
            _dragging = on;
            EnsureTimer();
            RequestNextFrameRendering();
        }

        /// <summary>현재 motionTime에 해당하는 모션 모드의 이동 행렬 + 뼈 포즈(관절 로컬 회전).</summary>
        private (float[] move, Dictionary<int, float[]> bones) ComputeMotion(float t)
        {
            // Reset first so only the branch that wants foot planting (the wave) enables it for
            // this frame.
            _wantFootPlant = false;                 // 매 프레임 초기화
            MascotMotion mode = MotionMode;
            // Override order: a drag beats the bound mode, and an active one-shot beats both.
            if (_dragging) mode = MascotMotion.Wave;
            if (_oneShotUntil > t) mode = _oneShot;  // 원샷 연출이 모드 선택을 덮어쓴다

            // 모델의 휴머노이드 뼈 매핑
            var hb = _model?.HumanoidBones;
            // Bone poses need a humanoid mapping and a skinned mesh. The pose builders look bones
            // up in hb, so they must never run with hb null.
            bool skinned = hb != null && hb.Count > 0 && _model.IsSkinned;

            // 뼈 포즈가 필요한 모드는 스킨이 없으면 부유 모션으로 대신한다.
            if (!skinned && (mode == MascotMotion.Walk || mode == MascotMotion.Run ||
                             mode == MascotMotion.Wave || mode == MascotMotion.Nod || mode == MascotMotion.Jump))
                mode = MascotMotion.Float;

            // Modes without their own pose use the arms-down base pose, unless a baked clip plays;
            // a null pose makes UploadBones pick the baked clip or rest pose.
            Dictionary<int, float[]> bp = skinned && !AnimateBaked ? BasePose(hb) : null;

            switch (mode)
            {
                // Walk uses bones only and adds no body transform. Run adds a hop of |sin(8t)| *
                // 0.03 at the same frequency as its leg swing, so the body rises twice per stride.
                case MascotMotion.Walk:
                    return (null, WalkPose(t, hb, false));
                case MascotMotion.Run:
                    return (Translate(0, MathF.Abs(MathF.Sin(t * 8f)) * 0.03f, 0), WalkPose(t, hb, true));
                case MascotMotion.Wave:
                    // Wave is the only motion that plants the feet, because its knee bend would
                    // otherwise lower the feet.
                    _wantFootPlant = true;
                    return (null, WavePose(t, hb));
                case MascotMotion.Nod:
                    return (null, NodPose(t, hb));
                // Height and crouch both use |sin(3t)|, so they peak together at 0.12 units up and
                // 0.3 rad of hip bend.
                case MascotMotion.Jump:
                    return (Translate(0, MathF.Abs(MathF.Sin(t * 3f)) * 0.12f, 0), JumpPose(t, hb));
                case MascotMotion.Bounce:
                    {
                        // At the top of each bounce, where |sin| is 1, the model is raised 0.10
                        // and scaled to 0.95. At the bottom both return to 0 and 1.
                        float dy = MathF.Abs(MathF.Sin(t * 3f)) * 0.10f;
                        float sq = 1f - MathF.Abs(MathF.Sin(t * 3f)) * 0.05f;
                        return (Mul(Translate(0, dy, 0), Scale(sq)), bp);
                    }
                case MascotMotion.Spin:
                    // A continuous turn of 1.5 rad per second about the vertical axis plus a
                    // slight bob. This is separate from the AutoRotate angle.
                    return (Mul(Translate(0, MathF.Sin(t * 1.6f) * 0.02f, 0), RotateY(t * 1.5f)), bp);
                case MascotMotion.Sway:
                    // Side-to-side drift of up to 0.04 units paired with a tilt of up to 0.10 rad,
                    // in the same phase.
                    return (Mul(Translate(MathF.Sin(t * 2f) * 0.04f, 0, 0), RotateZ(MathF.Sin(t * 2f) * 0.10f)), bp);
                case MascotMotion.Float:
                    {
                        // Four sines at 1.6, 1.1, 0.6 and 1.4 rad/s. Their different periods keep
                        // the combined drift from repeating soon. The scale term breathes between
                        // 0.988 and 1.012.
                        float dy = MathF.Sin(t * 1.6f) * 0.02f;
                        float dx = MathF.Sin(t * 1.1f) * 0.02f;
                        float rz = MathF.Sin(t * 0.6f) * 0.03f;
                        float breath = 1f + MathF.Sin(t * 1.4f) * 0.012f;
                        return (Mul(Translate(0, dy, 0), Mul(RotateY(rz), Mul(RotateZ(dx), Scale(breath)))), bp);
                    }
                // None and any unlisted mode get no body transform and only the base pose, or null
                // when not skinned or a baked clip plays.
                default:
                    return (null, bp);
            }
        }

        /// <summary>
        /// Stores a joint-index to quaternion entry. If the model has no bone of that name, nothing
        /// is stored, so poses degrade silently on rigs with partial mappings. Angles are in
        /// radians.
        /// </summary>
        private static void SetBone(Dictionary<int, float[]> d, Dictionary<string, int> hb, string bone,
                                    float ax, float ay, float az, float ang)
        {
            if (hb.TryGetValue(bone, out int j)) d[j] = GlbModel.QuatAxisAngle(ax, ay, az, ang);
        }

        /// <summary>
        /// Same lookup as SetBone, but takes a quaternion that is already composed.
        /// </summary>
        private static void SetBoneQ(Dictionary<int, float[]> d, Dictionary<string, int> hb, string bone, float[] q)
        {
            if (hb.TryGetValue(bone, out int j)) d[j] = q;
        }

        /// <summary>기본 자세 — T-포즈 바인드에서 양팔을 내린 차렷 자세.</summary>
        private static Dictionary<int, float[]> BasePose(Dictionary<string, int> hb)
        {
            // Only the upper arms are overridden. Every other joint keeps its rest rotation.
            var d = new Dictionary<int, float[]>();
            // 좌우 팔의 로컬 Z축 방향이 반대라 서로 반대 부호로 돌린다.
            SetBone(d, hb, "rightUpperArm", 0, 0, 1, -1.4f);
            SetBone(d, hb, "leftUpperArm", 0, 0, 1, 1.4f);
            return d;
        }

        /// <summary>걷기/달리기 — 다리·무릎 스윙과 팔 앞뒤 스윙.</summary>
        private static Dictionary<int, float[]> WalkPose(float t, Dictionary<string, int> hb, bool run)
        {
            // Run has a higher frequency and amplitude: 8 rad/s and 0.7 rad, against 4.5 rad/s and
            // 0.5 rad for walking.
            float freq = run ? 8f : 4.5f;
            float amp = run ? 0.7f : 0.5f;
            float s = MathF.Sin(t * freq) * amp;   // 왼다리 스윙
            float o = -s;                            // 오른다리는 반대 위상

            var d = new Dictionary<int, float[]>();
            SetBone(d, hb, "leftUpperLeg", 1, 0, 0, s);
            SetBone(d, hb, "rightUpperLeg", 1, 0, 0, o);
            // 무릎은 한 방향으로만 굽힌다(뒤로 굽히지 않는다).
            SetBone(d, hb, "leftLowerLeg", 1, 0, 0, -MathF.Max(0, s) * 1.0f);
            // For example, when s = 0.5 the left knee bends -0.5 and the right knee, with o =
            // -0.5, stays at 0. Each knee bends only in its leg's forward half of the swing.
            SetBone(d, hb, "rightLowerLeg", 1, 0, 0, -MathF.Max(0, o) * 1.0f);

            // 팔 스윙: 팔을 내린 자세에서 다리 위상에 맞춰 앞뒤로 흔든다.
            float swingDeg = run ? 0.35f : 0.22f;
            // Dividing by amp normalises the leg phase, so the arm swing peaks at exactly swingDeg
            // (0.22 rad walking, 0.35 rad running) whatever the leg amplitude.
            float f = o * (swingDeg / amp);
            float g = s * (swingDeg / amp);
            // The arms hang at 1.35 rad instead of BasePose's 1.4, combined with the Y-axis swing.
            SetBoneQ(d, hb, "rightUpperArm", GlbModel.QuatMul(GlbModel.QuatAxisAngle(0, 0, 1, -1.35f), GlbModel.QuatAxisAngle(0, 1, 0, f)));
            SetBoneQ(d, hb, "leftUpperArm", GlbModel.QuatMul(GlbModel.QuatAxisAngle(0, 0, 1, 1.35f), GlbModel.QuatAxisAngle(0, 1, 0, g)));
            return d;
        }

        /// <summary>인사 포락선(4초 한 주기) — 15% 올라감, 유지, 15% 내려감, 나머지 휴지.</summary>
        private static float WaveEnvelope(float t)
        {
            // Phase within a 4 s cycle. For example, t = 5 gives u = 0.25.
            float u = (t % 4f) / 4f;
            float env;
            // A piecewise ramp through smoothstep. At t = 0.3, u = 0.075 gives a ramp of 0.5 and
            // an output of 0.5. At t = 3, u = 0.75 gives a ramp of 2/3 and an output of about
            // 0.74. From u = 0.85 to 1 the output is 0.
            if (u < 0.15f) env = u / 0.15f;
            else if (u < 0.7f) env = 1f;
            else if (u < 0.85f) env = 1f - (u - 0.7f) / 0.15f;
            else env = 0f;
            return env * env * (3f - 2f * env);   // smoothstep
        }

        /// <summary>인사 — 양팔을 들어 손을 흔들고 무릎을 살짝 굽힌다.</summary>
        private static Dictionary<int, float[]> WavePose(float t, Dictionary<string, int> hb)
        {
            var d = new Dictionary<int, float[]>();
            float E = WaveEnvelope(t);
            // The hand shake is also scaled by E, so it fades in and out with the raised arms and
            // is 0 during the rest part of the cycle.
            float shake = MathF.Sin(t * 9f) * 0.5f * E;
            // At E = 0 this equals BasePose's arms-down angle, so the wave blends smoothly from
            // the base pose. At E = 1 the right arm reaches 0.2 rad.
            SetBone(d, hb, "rightUpperArm", 0, 0, 1, -1.4f + 1.6f * E);
            SetBone(d, hb, "leftUpperArm", 0, 0, 1, 1.4f - 1.6f * E);
            SetBone(d, hb, "rightLowerArm", 0, 0, 1, 1.2f * E + shake);
            SetBone(d, hb, "leftLowerArm", 0, 0, 1, -1.2f * E - shake);
            SetBone(d, hb, "rightHand", 1, 0, 0, 1.57f * E);
            SetBone(d, hb, "leftHand", 1, 0, 0, 1.57f * E);
            // At E = 1, 0.4 + (-0.79) + 0.39 = 0. The three rotations about the same X axis
            // cancel, so the foot keeps its rest angle while hip and knee bend.
            float legA = 0.4f * E, kneeB = -0.79f * E;
            float footC = -(legA + kneeB);   // 발은 다리·무릎 회전을 상쇄해 바닥과 평행을 유지
            SetBone(d, hb, "leftUpperLeg", 1, 0, 0, legA);
            SetBone(d, hb, "rightUpperLeg", 1, 0, 0, legA);
            SetBone(d, hb, "leftLowerLeg", 1, 0, 0, kneeB);
            SetBone(d, hb, "rightLowerLeg", 1, 0, 0, kneeB);
            SetBone(d, hb, "leftFoot", 1, 0, 0, footC);
            SetBone(d, hb, "rightFoot", 1, 0, 0, footC);
            return d;
        }

        /// <summary>끄덕임 — 기본 자세에서 머리를 앞뒤로 기울인다.</summary>
        private static Dictionary<int, float[]> NodPose(float t, Dictionary<string, int> hb)
        {
            var d = BasePose(hb);
            // The head swings between -0.15 and 0.35 rad around a slight forward bias of 0.1.
            SetBone(d, hb, "head", 1, 0, 0, MathF.Sin(t * 3f) * 0.25f + 0.1f);
            return d;
        }

        /// <summary>점프 — 기본 자세에서 다리를 굽혔다 편다.</summary>
        private static Dictionary<int, float[]> JumpPose(float t, Dictionary<string, int> hb)
        {
            var d = BasePose(hb);
            // Zero at each landing and 1 at mid-cycle. It uses the same |sin(3t)| as the hop in
            // ComputeMotion.
            float crouch = MathF.Abs(MathF.Sin(t * 3f));
            SetBone(d, hb, "leftUpperLeg", 1, 0, 0, crouch * 0.3f);
            SetBone(d, hb, "rightUpperLeg", 1, 0, 0, crouch * 0.3f);
            SetBone(d, hb, "leftLowerLeg", 1, 0, 0, -crouch * 0.6f);
            SetBone(d, hb, "rightLowerLeg", 1, 0, 0, -crouch * 0.6f);
            return d;
        }

        /// <summary>
        /// transpose is false, because every matrix here is already column-major.
        /// </summary>
        private static unsafe void SetMat4(GlInterface gl, int loc, float[] m)
        {
            fixed (float* p = m)
                gl.UniformMatrix4fv(loc, 1, false, p);
        }

        // ── 수학 ──
        private static float[] Identity() => new float[] { 1f, 0f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 0f, 1f };
        /// <summary>
        /// Every matrix in this class is a flat 16-float column-major array.
        /// </summary>
        private static float[] Mul(float[] a, float[] b) => GlbModel.Mat.Mul(a, b);

        private static float[] Translate(float x, float y, float z)
        {
            float[] r = Identity();
            // Indices 12..14 are the fourth column, which holds the translation in column-major
            // order.
            r[12] = x; r[13] = y; r[14] = z;
            return r;
        }

        private static float[] Scale(float s)
        {
            float[] r = Identity();
            r[0] = s; r[5] = s; r[10] = s;
            return r;
        }

        /// <summary>
        /// Each Rotate returns a fresh column-major matrix with angles in radians, so callers can
        /// combine the results without sharing state.
        /// </summary>
        private static float[] RotateY(float a)
        {
            float[] r = Identity();
            float c = MathF.Cos(a), s = MathF.Sin(a);
            r[0] = c; r[2] = -s; r[8] = s; r[10] = c;
            return r;
        }

        private static float[] RotateX(float a)
        {
            float[] r = Identity();
            float c = MathF.Cos(a), s = MathF.Sin(a);
            r[5] = c; r[6] = s; r[9] = -s; r[10] = c;
            return r;
        }

        private static float[] RotateZ(float a)
        {
            float[] r = Identity();
            float c = MathF.Cos(a), s = MathF.Sin(a);
            r[0] = c; r[1] = s; r[4] = -s; r[5] = c;
            return r;
        }

        private static float[] Perspective(float fovy, float aspect, float near, float far)
        {
            // Standard OpenGL perspective matrix with depth mapped to -1..1. With fovy = pi/4, f =
            // 1/tan(22.5 degrees), about 2.414. The -1 at index 11 copies -z into w for the
            // perspective divide.
            float f = 1f / MathF.Tan(fovy / 2f);
            return new float[] {
                f / aspect, 0, 0, 0,
                0, f, 0, 0,
                0, 0, (far + near) / (near - far), -1,
                0, 0, (2 * far * near) / (near - far), 0
            };
        }

        // ── GL 프리미티브 ──
        private sealed class GlPrim
        {
            /// <summary>
            /// GL object names for this primitive, with 0 meaning "not created". Deinit skips
            /// zeros, and Ubo, Jbo and Wbo exist only for textured or skinned primitives.
            /// </summary>
            public int Vao, Vbo, Nbo, Ubo, Jbo, Wbo, Ebo;
            public int IndexCount;
            /// <summary>
            /// UploadModel replaces this default with the primitive's base colour. The four
            /// components are sent to uColor as RGBA.
            /// </summary>
            public float[] Color = new float[] { 0.8f, 0.8f, 0.85f, 1f };
            public bool Skinned;
            public int TextureId;
            public int SkinIndex = -1; // 스킨 팔레트 인덱스(관절 소유 메시)
        }

        // ── GL 함수 포인터 델리게이트 ──
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void Uniform3fDel(int loc, float x, float y, float z);
        /// <summary>
        /// Signatures for the GL entry points that BuildProgram fetches through GetProcAddress. The
        /// parameter types must match the C functions exactly for the marshalled calls to work.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void Uniform4fDel(int loc, float x, float y, float z, float w);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void Uniform1iDel(int loc, int v);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void BlendFuncDel(int sfactor, int dfactor);
    }
}
