// Stands in for OpenTK.WinForms.GLControl and the OpenTK.Windowing.Common context types (OpenTK 4): a plain
// WinForms control with no GL context behind it. It raises Load when its window is created and Paint when
// invalidated; MakeCurrent and SwapBuffers succeed once the window exists, and the canvas stays blank.
using System.Drawing;
using System.Windows.Forms;
using OpenTK.Windowing.Common;

namespace OpenTK.Windowing.Common
{
    public enum ContextAPI { NoAPI, OpenGLES, OpenGL }
    public enum ContextProfile { Any, Compatability, Core }
    [Flags] public enum ContextFlags { Default = 0, Debug = 1, ForwardCompatible = 2, Offscreen = 4 }

    public interface IGraphicsContext
    {
        int SwapInterval { get; set; }
    }
}

namespace OpenTK.WinForms
{
    public sealed class GLControlSettings
    {
        public ContextAPI API { get; set; } = ContextAPI.OpenGL;
        public Version APIVersion { get; set; } = new(3, 3);
        public ContextProfile Profile { get; set; } = ContextProfile.Core;
        public ContextFlags Flags { get; set; }
        public int DepthBits { get; set; } = 24;
    }

    public class GLControl : Control
    {
        sealed class NoContext : IGraphicsContext
        {
            public int SwapInterval { get; set; }
        }

        readonly NoContext _context = new();

        public GLControl(GLControlSettings settings)
        {
            Settings = settings ?? throw new ArgumentNullException(nameof(settings));
            BackColor = Color.Black;
            SetStyle(ControlStyles.Selectable | ControlStyles.UserMouse, true);
        }

        public GLControlSettings Settings { get; }

        /// <summary>The context once the window exists, else null (as before a real context is made).</summary>
        public IGraphicsContext? Context => IsHandleCreated ? _context : null;

        /// <summary>Raised each time the control's window is created.</summary>
        public event EventHandler? Load;

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Load?.Invoke(this, EventArgs.Empty);
        }

        public void MakeCurrent()
        {
            if (!IsHandleCreated) throw new InvalidOperationException("The GL control has no window yet.");
        }

        static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();

        /// <summary>Shows nothing; with a swap interval of N it waits for the next N-th 60 Hz "vblank", as vsync does.</summary>
        public void SwapBuffers()
        {
            if (!IsHandleCreated) throw new InvalidOperationException("The GL control has no window yet.");
            if (_context.SwapInterval <= 0) return;
            double period = _context.SwapInterval * 1000.0 / 60.0, now = Clock.Elapsed.TotalMilliseconds;
            Thread.Sleep((int)Math.Ceiling((Math.Floor(now / period) + 1) * period - now));
        }
    }
}
