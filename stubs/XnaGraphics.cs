// Stand-in for XNA 2.0 graphics members that MonoGame 3.8 lacks (GraphicsAdapter.GetCapabilities/CheckDepthStencilMatch,
// DeviceType, the stencil DepthFormats, GraphicsDevice.RenderState, Effect/EffectPass Begin/End, VertexElements,
// GameTime.TotalRealTime). Each member hands the work on to MonoGame's XNA 4.0-style API.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework.Graphics
{
    public enum DeviceType { Hardware, Reference, NullReference }

    public class GraphicsDeviceCapabilities
    {
        public int MaxTextureWidth = 4096, MaxTextureHeight = 4096, MaxTextureAspectRatio = 4096, MaxPrimitiveCount = 1048575;
        public Version PixelShaderVersion = new Version(3, 0);
    }

    /// <summary>XNA 2.0 render states; each change sets the device's MonoGame DepthStencilState.</summary>
    public class RenderState
    {
        readonly GraphicsDevice _device;
        static readonly Dictionary<(bool, CompareFunction, StencilOperation, int), DepthStencilState> _states = new();
        bool _stencilEnable; CompareFunction _stencilFunction = CompareFunction.Always;
        StencilOperation _stencilPass = StencilOperation.Keep; int _referenceStencil;
        public RenderState(GraphicsDevice device) { _device = device; }
        public bool StencilEnable { get => _stencilEnable; set { _stencilEnable = value; Apply(); } }
        public CompareFunction StencilFunction { get => _stencilFunction; set { _stencilFunction = value; Apply(); } }
        public StencilOperation StencilPass { get => _stencilPass; set { _stencilPass = value; Apply(); } }
        public int ReferenceStencil { get => _referenceStencil; set { _referenceStencil = value; Apply(); } }
        /// <summary>The DepthStencilState for the current values (depth off, as XNA 2.0's SpriteBatch left it).</summary>
        public DepthStencilState Current
        {
            get
            {
                var key = (_stencilEnable, _stencilFunction, _stencilPass, _referenceStencil);
                lock (_states)
                {
                    if (!_states.TryGetValue(key, out var s))
                        _states[key] = s = new DepthStencilState
                        {
                            DepthBufferEnable = false, DepthBufferWriteEnable = false, StencilEnable = _stencilEnable,
                            StencilFunction = _stencilFunction, StencilPass = _stencilPass, ReferenceStencil = _referenceStencil
                        };
                    return s;
                }
            }
        }
        /// <summary>
        /// Unlike XNA 2.0, where each state is set on its own, every stencil change here replaces
        /// the whole DepthStencilState and so also turns depth testing off.
        /// </summary>
        void Apply() { _device.DepthStencilState = Current; }
    }

    public static class XnaGraphicsExtensions
    {
        static readonly ConditionalWeakTable<GraphicsDevice, RenderState> _renderStates = new();

        /// <summary>
        /// Gives fixed capabilities whatever the adapter or device type, unlike XNA 2.0, which
        /// reports the hardware's actual limits.
        /// </summary>
        public static GraphicsDeviceCapabilities GetCapabilities(this GraphicsAdapter adapter, DeviceType type) => new GraphicsDeviceCapabilities();

        /// <summary>
        /// Accepts any depth format but None without checking the adapter, where XNA 2.0 asks the
        /// hardware whether the formats match.
        /// </summary>
        public static bool CheckDepthStencilMatch(this GraphicsAdapter adapter, DeviceType type, SurfaceFormat adapterFormat,
            SurfaceFormat renderTargetFormat, DepthFormat depthFormat) => depthFormat != DepthFormat.None;

        extension(DepthFormat)
        {
            public static DepthFormat Depth24Stencil8Single => DepthFormat.Depth24Stencil8;
            public static DepthFormat Depth24Stencil4 => DepthFormat.Depth24Stencil8;
            public static DepthFormat Depth15Stencil1 => DepthFormat.Depth24Stencil8;
        }

        extension(GraphicsDevice device)
        {
            public RenderState RenderState => _renderStates.GetValue(device, d => new RenderState(d));
        }

        public static void Begin(this Effect effect) { }
        public static void End(this Effect effect) { }
        public static void Begin(this EffectPass pass) { pass.Apply(); }
        public static void End(this EffectPass pass) { }
    }
}

public static class XnaGameTimeExtensions
{
    extension(GameTime gameTime)
    {
        /// <summary>XNA 2.0's wall-clock time; the game runs with IsFixedTimeStep = false, so game time is real time.</summary>
        public TimeSpan TotalRealTime => gameTime.TotalGameTime;
    }
}
