/*
 * Tests the viewing and flying code at two levels: pure math and physics (projection, sphere mesh,
 * drone steps, rings), and the VideoPipe that turns ffmpeg output into fixed-size RGB frames. It
 * also drives ViewControl, FlyControl and MainForm through their own event handlers. Media makes
 * tiny inputs with ffmpeg, pumps the WinForms loop until a condition holds, and reaches private
 * fields and protected handlers by reflection. The UI tests call UiThread once their controls
 * exist, so awaited work resumes on the test thread. Both UI classes share one non-parallel
 * collection, because their asserts rely on timed pumping.
 */
using System.Diagnostics;
using System.Reflection;
using DordaRia.Controls;
using DordaRia.Sections;
using OpenTK.Mathematics;
using NVector3 = System.Numerics.Vector3;

namespace DordaRia.Tests;

/// <summary>
/// Shared helpers for the test classes below; none of them keeps state between calls.
/// </summary>
static class Media
{
    /// <summary>Runs Debian's ffmpeg to make a small test input.</summary>
    public static string Make(string name, string args)
    {
        // The caller's args come first and the quoted output path last, so ffmpeg reads the args
        // as input and encoding options for that one output; -y lets a rerun overwrite it.
        var path = Path.Combine(TestEnv.NewDir("media"), name);
        // A non-zero exit code fails the test right here, before any test uses a broken input.
        using var p = Process.Start(new ProcessStartInfo("/usr/bin/ffmpeg", "-v error -y " + args + " \"" + path + "\"") { UseShellExecute = false })!;
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        return path;
    }

    /// <summary>Pumps the message loop (and its idle turn) until <paramref name="done"/> or the time is up.</summary>
    public static void Pump(Func<bool> done, int ms = 8000)
    {
        var sw = Stopwatch.StartNew();
        // Pump returns quietly when time runs out, so callers assert afterwards; the 5 ms sleep
        // lets background decoding and timers run between turns.
        while (!done() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Application.RaiseIdle(EventArgs.Empty); Thread.Sleep(5); }
    }

    /// <summary>Call once the controls exist: async work then finishes on the test thread, as on the UI thread. (Mono's
    /// WindowsFormsSynchronizationContext, which each new control installs, posts to whichever thread first made one.)</summary>
    public static void UiThread() => SynchronizationContext.SetSynchronizationContext(new ThreadContext());

    /// <summary>
    /// Routes posted callbacks to the thread that built _c; since UiThread runs on the test thread,
    /// continuations land there.
    /// </summary>
    sealed class ThreadContext : SynchronizationContext
    {
        readonly Control _c = new();
        /// <summary>
        /// Reading Handle forces the window to be created now; BeginInvoke and Invoke need a handle
        /// before any Post or Send arrives.
        /// </summary>
        public ThreadContext() => _ = _c.Handle;
        /// <summary>
        /// Post queues the callback asynchronously, so it runs only when Pump or DoEvents processes
        /// messages; Send blocks until it has run.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) => _c.BeginInvoke(d, state);
        public override void Send(SendOrPostCallback d, object? state) => _c.Invoke(d, state);
    }

    /// <summary>
    /// Looks only on the object's runtime type, so private fields declared on a base class are not
    /// found; a wrong name ends at the null-forgiving operator.
    /// </summary>
    public static object? Get(object o, string field) => o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(o);

    /// <summary>
    /// The protected On* method is looked up on Control but invoked on the real object, so
    /// overrides in ViewControl, FlyControl or GLControl run, just as when WinForms raises the
    /// event.
    /// </summary>
    public static void Raise(Control c, string method, EventArgs e) =>
        typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(c, new object[] { e });
}

/// <summary>
/// Checks the camera matrix and the sphere mesh against the direction-to-UV lookup, without any GL
/// context.
/// </summary>
public class CameraMathTests
{
    /// <summary>
    /// Treats p as a row vector times m, so each output sums one column of m plus its fourth-row
    /// term, then divides by w. A point straight ahead thus lands at x = y = 0.
    /// </summary>
    static (float X, float Y, float Z) Ndc(Matrix4 m, NVector3 p)
    {
        float x = p.X * m.M11 + p.Y * m.M21 + p.Z * m.M31 + m.M41, y = p.X * m.M12 + p.Y * m.M22 + p.Z * m.M32 + m.M42;
        float z = p.X * m.M13 + p.Y * m.M23 + p.Z * m.M33 + m.M43, w = p.X * m.M14 + p.Y * m.M24 + p.Z * m.M34 + m.M44;
        // Dividing by w gives normalized device coordinates; on screen x and y lie within -1..1,
        // and z within -1..1 between the clip planes.
        return (x / w, y / w, z / w);
    }

    [Fact]
    public void ViewProjectionCentresTheLookDirectionAndKeepsRightAndUp()
    {
        // Camera at yaw 30, pitch 10, 90° field, aspect 2.0; the point five units along that look
        // direction must land at the centre.
        var m = ProjectionMath.BuildViewProjection(30, 10, 90, 2.0);
        var fwd = ProjectionMath.YawPitchToDirection(30, 10);
        var c = Ndc(m, fwd * 5);
        // Three decimal places is the precision Assert.Equal uses for the centre check.
        Assert.Equal(0, c.X, 3); Assert.Equal(0, c.Y, 3); Assert.InRange(c.Z, -1f, 1f);
        Assert.True(Ndc(m, ProjectionMath.YawPitchToDirection(40, 10)).X > 0.05f);  // turning right shows to the right
        Assert.True(Ndc(m, ProjectionMath.YawPitchToDirection(30, 20)).Y > 0.05f);  // looking up shows up
        // 90° vertical FOV: a point 45° up sits on the top edge.
        Assert.Equal(1f, Ndc(ProjectionMath.BuildViewProjection(0, 0, 90, 1), ProjectionMath.YawPitchToDirection(0, 45)).Y, 3);
        // A point behind the camera gets a negative w, which throws its depth outside -1..1, so it
        // counts as clipped either way.
        Assert.True(Ndc(m, -fwd).Z > 1f || Ndc(m, -fwd).Z < -1f); // behind the camera is clipped
    }

    [Fact]
    public void SphereMeshUvsMatchTheShaderLookupOfEachVertex()
    {
        // 12 rows and 24 columns; each cell gives two triangles of three indices, so 12 × 24 × 6 =
        // 1728 indices.
        var (pos, uvs, idx) = SphereMesh.BuildSphere(12, 24);
        Assert.True(SphereMesh.Validate(pos, uvs, idx));
        Assert.Equal(12 * 24 * 6, idx.Length);
        // Rows hold 25 vertices, the 24 columns plus a seam copy. Starting at 25 skips the pole
        // row, and a stride of 7 samples several rows and columns.
        for (int v = 25; v < 12 * 25; v += 7) // rows off the poles
        {
            var (u, vv) = ProjectionMath.DirectionToEquirectUV(SphereMesh.VertexDirection(pos, v));
            Assert.Equal(uvs[v * 2 + 1], vv, 3);
            // On the seam, u = 0 and u = 1 are the same meridian, so a difference of exactly 1
            // also counts as a match.
            Assert.True(Math.Abs(uvs[v * 2] - u) < 1e-3 || Math.Abs(Math.Abs(uvs[v * 2] - u) - 1) < 1e-3);
        }
        var us = idx.Select(k => uvs[k * 2]).ToArray();
        // One column is 1/24 of the photo's width; the 1.01 factor leaves room for float rounding,
        // so a triangle stretched across the seam would fail.
        for (int t = 0; t < us.Length; t += 3) // each triangle spans one column of the photo; none wraps across its seam
            Assert.InRange(Math.Max(us[t], Math.Max(us[t + 1], us[t + 2])) - Math.Min(us[t], Math.Min(us[t + 1], us[t + 2])), 0f, 1.01f / 24);
        // Index 99999 is beyond the vertex count, so Validate must reject the mesh.
        Assert.False(SphereMesh.Validate(pos, uvs, idx.Concat(new uint[] { 0, 1, 99999 }).ToArray()));
        Assert.Throws<ArgumentOutOfRangeException>(() => SphereMesh.BuildSphere(4, 2));
        Assert.Equal((0.5, 0.5), ProjectionMath.DirectionToEquirectUV(-NVector3.UnitZ)); // straight ahead is the frame centre
        Assert.True(ProjectionMath.IsEquirectangular(6000, 3000) && !ProjectionMath.IsEquirectangular(800, 600));
        Assert.Equal(12 * 24 * 6, Primitives.Sphere(90, 12, 24, invertNormals: true).IndexCount);
    }
}

/// <summary>
/// Drives DronePhysics.Step, WalkStep and RingLogic.CheckPass with fixed inputs and time steps,
/// then checks the resulting state.
/// </summary>
public class FlightTests
{
    [Fact]
    public void ThrustFliesForwardToATerminalSpeedAndYawTurnsTheCraft()
    {
        var s = new DroneState { Position = new NVector3(0, 6, 0) };
        // 600 steps of 1/120 s is five seconds of full thrust inside a world radius of 90.
        for (int i = 0; i < 600; i++) s = DronePhysics.Step(s, new DroneInput { Thrust = 1 }, 1 / 120f, 90);
        // The speed must exceed 10.1 but stay under the ratio of thrust to damping, where the two
        // forces would balance.
        Assert.InRange(s.Velocity.Length(), 10.1f, DronePhysics.MaxThrustAccel / DronePhysics.Damping);
        Assert.True(s.Position.Z < -40 && Math.Abs(s.Position.X) < 1e-3);
        Assert.True(s.Pitch < -0.2f); // the body leans into the thrust
        // A yaw input of 5 must act like 1; the assertion expects a starting yaw of zero, so half
        // a second at full rate gives MaxYawRate × 0.5.
        s = DronePhysics.Step(s, new DroneInput { Yaw = 5 }, 0.5f, 90); // input is clamped to 1
        Assert.Equal(DronePhysics.MaxYawRate * 0.5f, s.Yaw, 4);
        Assert.Throws<ArgumentOutOfRangeException>(() => DronePhysics.Step(s, new DroneInput(), 0.1f, 0));
    }

    [Fact]
    public void FloorAndWorldShellHoldTheCraftAndWalkStaysAtEyeHeight()
    {
        var s = new DroneState { Position = new NVector3(0, 1, 0), Velocity = new NVector3(0, -5, 0) };
        // One second of falling at -5 m/s from a height of 1 must stop at MinAltitude, with no
        // downward speed left.
        for (int i = 0; i < 60; i++) s = DronePhysics.Step(s, new DroneInput { Pitch = -1 }, 1 / 60f, 90);
        Assert.Equal(DronePhysics.MinAltitude, s.Position.Y, 4);
        Assert.True(s.Velocity.Y >= 0);
        // At -89.9 moving -30 for 0.1 s the craft would reach -92.9, so it is held on the
        // radius-90 shell. Whatever velocity remains must not point outward.
        s = DronePhysics.Step(new DroneState { Position = new NVector3(0, 50, -89.9f), Velocity = new NVector3(0, 0, -30) }, new DroneInput(), 0.1f, 90);
        Assert.Equal(90f, s.Position.Length(), 2);
        Assert.True(NVector3.Dot(s.Velocity, NVector3.Normalize(s.Position)) <= 1e-4f);

        var w = new WalkState { Position = new NVector3(0, 1.7f, 0) };
        // 20 s of walking with both inputs at 1 and world radius 30; the assertions expect it to
        // end 24 from the axis at eye height, with pitch capped at MaxLookPitch.
        for (int i = 0; i < 600; i++) w = DronePhysics.WalkStep(w, 1, 1, 0, 0.01f, 1 / 30f, 30);
        Assert.Equal(DronePhysics.EyeHeight, w.Position.Y);
        Assert.Equal(24f, MathF.Sqrt(w.Position.X * w.Position.X + w.Position.Z * w.Position.Z), 2);
        Assert.Equal(DronePhysics.MaxLookPitch, w.Pitch);
    }

    [Fact]
    public void RingPassesOnlyThroughItsDiscAndOnlyOnce()
    {
        // The disc lies in the plane z = 0 around (0, 5, 0) with radius 2; a pass means the
        // segment crosses that plane inside the disc.
        var ring = new Ring { Center = new NVector3(0, 5, 0), Normal = NVector3.UnitZ, Radius = 2 };
        Assert.False(RingLogic.CheckPass(ring, new NVector3(3, 5, -1), new NVector3(3, 5, 1)));  // beside the ring
        Assert.False(RingLogic.CheckPass(ring, new NVector3(0, 5, -3), new NVector3(0, 5, -1))); // not there yet
        Assert.True(RingLogic.CheckPass(ring, new NVector3(1, 6, 1), new NVector3(1, 6, -1)));   // either way through
        ring.Passed = true;
        Assert.False(RingLogic.CheckPass(ring, new NVector3(0, 5, -1), new NVector3(0, 5, 1)));
        // A ring left at its default radius must not count a crossing, even one through its
        // centre.
        Assert.False(RingLogic.CheckPass(new Ring { Center = NVector3.Zero, Normal = NVector3.UnitZ }, -NVector3.UnitZ, NVector3.UnitZ));
    }
}

public class VideoPipeTests
{
    /// <summary>
    /// A frame read fills the whole buffer; FrameSize is the only size ReadFrameAsync accepts.
    /// </summary>
    static async Task<byte[]> FirstFrame(VideoPipe pipe)
    {
        var buf = new byte[VideoPipe.FrameSize];
        Assert.True(await pipe.ReadFrameAsync(buf, CancellationToken.None));
        // The input clips last half a second at 10 fps, so a second read only succeeds if reading
        // goes on past the clip's first frame.
        Assert.True(await pipe.ReadFrameAsync(buf, CancellationToken.None)); // keeps going (the source loops)
        return buf;
    }

    [Fact]
    public async Task DeliversRgbFramesOfAnEquirectVideo()
    {
        var mp4 = Media.Make("red.mp4", "-f lavfi -i color=c=red:s=64x32:r=10 -t 0.5 -pix_fmt yuv420p");
        await using var pipe = await VideoPipe.OpenAsync("/usr/bin/ffmpeg", mp4, CancellationToken.None);
        Assert.Equal(InputFormat.EquirectPassthrough, pipe.Format);
        var f = await FirstFrame(pipe);
        // Reads the frame as rows of 2048 RGB pixels, 3 bytes each: row 512, column 1024, which is
        // (512 × 2048 + 1024) × 3.
        int mid = (512 * 2048 + 1024) * 3;
        Assert.True(f[mid] > 200 && f[mid + 1] < 60 && f[mid + 2] < 60, $"{f[mid]},{f[mid + 1]},{f[mid + 2]}");
        await Assert.ThrowsAsync<ArgumentException>(() => pipe.ReadFrameAsync(new byte[10], CancellationToken.None));
    }

    [Fact]
    public async Task UnwrapsATwoStreamGoproFile()
    {
        // Two 104×32 video streams in one mp4 with a .360 name; -f mp4 sets the container, since
        // the extension alone doesn't pick one.
        var file = Media.Make("clip.360", "-f lavfi -i color=c=blue:s=104x32:r=10 -f lavfi -i color=c=blue:s=104x32:r=10 -t 0.5 -map 0 -map 1 -pix_fmt yuv420p -f mp4");
        await using var pipe = await VideoPipe.OpenAsync("/usr/bin/ffmpeg", file, CancellationToken.None);
        Assert.Equal(InputFormat.Eac360, pipe.Format);
        var f = await FirstFrame(pipe);
        // Row 300, column 700 of the unwrapped frame; the third byte is blue in RGB order, so the
        // blue source must show there.
        int mid = (300 * 2048 + 700) * 3;
        Assert.True(f[mid + 2] > 200 && f[mid] < 60, $"{f[mid]},{f[mid + 1]},{f[mid + 2]}");
    }

    [Fact]
    public async Task MissingOrNonVideoFilesFailWithAPlainMessage()
    {
        // A missing path must fail with FileNotFoundException, before any error about reading the
        // file.
        await Assert.ThrowsAsync<FileNotFoundException>(() => VideoPipe.OpenAsync("/usr/bin/ffmpeg", "/nonexistent/x.mp4", CancellationToken.None));
        var txt = Path.Combine(TestEnv.NewDir("bad"), "notes.mp4");
        File.WriteAllText(txt, "not a video");
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => VideoPipe.OpenAsync("/usr/bin/ffmpeg", txt, CancellationToken.None));
        Assert.StartsWith("Couldn't read that file", ex.Message);
    }
}

/// <summary>The section UI tests pump the message loop with timing: they run on their own, after the parallel ones.</summary>
[CollectionDefinition("Viewers UI", DisableParallelization = true)]
public class ViewersUi { }

/// <summary>
/// Runs ViewControl in a real form and checks the HUD labels and private state after each action.
/// </summary>
[Collection("Viewers UI")]
public class ViewSectionTests
{
    /// <summary>
    /// Hud finds a label by part of its text, even a hidden one; Shown counts only visible labels,
    /// so it suits the Pump conditions.
    /// </summary>
    static Label Hud(Control v, string part) => TestEnv.All(v).OfType<Label>().First(l => l.Text.Contains(part));
    static bool Shown(Control v, string part) => TestEnv.All(v).OfType<Label>().Any(l => l.Visible && l.Text.Contains(part));

    [Fact]
    public void PhotosLoadByPathStepDropAndWarnOrFailPlainly() => TestEnv.OnUi(() =>
    {
        var a = Media.Make("a.jpg", "-f lavfi -i testsrc2=s=64x32 -frames:v 1");
        var dir = Path.GetDirectoryName(a)!;
        File.Copy(Media.Make("b.png", "-f lavfi -i testsrc2=s=40x30 -frames:v 1"), Path.Combine(dir, "b.png"));
        File.WriteAllText(Path.Combine(dir, "c.jpg"), "not a photo");
        using var f = new Form { Size = new Size(1000, 650) };
        var v = new ViewControl { Dock = DockStyle.Fill };
        // OnShow is called by hand here; UiThread comes after the controls exist, since each new
        // control installs its own context.
        f.Controls.Add(v); f.Show(); v.OnShow(); Media.UiThread();
        // The next button is the ▶ glyph with no text, which tells it apart from other ▶ buttons.
        var next = TestEnv.All(v).OfType<ModernButton>().Single(b => b.Glyph == "▶" && b.Text == "");

        v.LoadPhoto(a);
        // Waits for the HUD size and a non-zero texture id, which means the image has reached the
        // GL texture.
        Media.Pump(() => Shown(v, "64 × 32") && (int)Media.Get(v, "_textureId")! != 0);
        Assert.True(Shown(v, "a.jpg") && !Shown(v, "doesn't look like a 2:1"));
        Assert.True(next.Enabled);

        // Next steps through the folder: a.jpg, then b.png (40×30, so the 2:1 warning appears),
        // then the unreadable c.jpg.
        TestEnv.Click(next);
        Media.Pump(() => Shown(v, "40 × 30"));
        Assert.Contains("not 2:1", Hud(v, "40 × 30").Text);
        Assert.True(Shown(v, "doesn't look like a 2:1"));

        TestEnv.Click(next);
        Media.Pump(() => Shown(v, "Couldn't open \"c.jpg\""));
        Assert.True(Shown(v, "It may be corrupt"));

        v.LoadPhoto(Path.Combine(dir, "gone.jpg"));
        Assert.True(Shown(v, "That photo couldn't be found"));

        // The drop lists notes.txt first and b.png second; the asserts expect b.png to be the one
        // opened.
        var drop = new DataObject(DataFormats.FileDrop, new[] { Path.Combine(dir, "notes.txt"), Path.Combine(dir, "b.png") });
        Media.Raise(v, "OnDragDrop", new DragEventArgs(drop, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
        Media.Pump(() => Shown(v, "b.png"));
        Assert.True(Shown(v, "40 × 30"));
    });

    [Fact]
    public void DragZoomInertiaAutoRotatePlanetSlideshowAndFullscreen() => TestEnv.OnUi(() =>
    {
        var a = Media.Make("a.jpg", "-f lavfi -i testsrc2=s=64x32 -frames:v 1");
        File.Copy(a, Path.Combine(Path.GetDirectoryName(a)!, "z.jpg"));
        using var f = new Form { Size = new Size(1000, 650), FormBorderStyle = FormBorderStyle.Sizable };
        var v = new ViewControl { Dock = DockStyle.Fill };
        f.Controls.Add(v); f.Show(); v.OnShow(); Media.UiThread();
        v.LoadPhoto(a);
        Media.Pump(() => (int)Media.Get(v, "_textureId")! != 0);
        var gl = TestEnv.All(v).OfType<OpenTK.WinForms.GLControl>().Single();
        double Yaw() => (double)Media.Get(v, "_yawDeg")!;

        // The 20 ms pause between down and move gives the drag some time, so a release velocity
        // exists for the coasting check.
        Media.Raise(gl, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 100, 100, 0));
        Thread.Sleep(20);
        Media.Raise(gl, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 150, 80, 0));
        Media.Raise(gl, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 150, 80, 0));
        // The move is 50 px right and 20 px up, so yaw changes by -9.0 and pitch by -3.6, which is
        // 0.18° per pixel on each axis.
        Assert.Equal(-9.0, Yaw(), 3);
        Assert.Equal(-3.6, (double)Media.Get(v, "_pitchDeg")!, 3);
        // With nothing else happening, 300 ms of pumping must keep turning the view past -10
        // degrees.
        Media.Pump(() => false, 300);
        Assert.True(Yaw() < -10, "the view coasts on after the drag"); // inertia
        Media.Raise(gl, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 0, 0, 120));
        // One wheel notch (delta 120) must leave the field of view at 69 degrees.
        Assert.Equal(69f, (float)Media.Get(v, "_fovDeg")!);

        var toggles = TestEnv.All(v).OfType<ToggleSwitch>().ToList();
        Media.Pump(() => false, 2000); // inertia dies out
        double before = Yaw();
        // By the order of the switches, the first is auto-rotate and the second tiny planet; after
        // 400 ms of pumping, yaw must have grown by more than 2 degrees.
        TestEnv.Click(toggles[0]); // auto-rotate
        Media.Pump(() => false, 400);
        Assert.True(Yaw() > before + 2, $"{before} → {Yaw()}");
        TestEnv.Click(toggles[1]); // tiny planet
        Assert.True(Shown(v, "Tiny Planet") && (bool)Media.Get(v, "_tinyPlanet")!);

        TestEnv.Click(TestEnv.All(v).OfType<ModernButton>().Single(b => b.Text == "Slideshow"));
        Media.Pump(() => Shown(v, "z.jpg"), 5000);
        Assert.True(Shown(v, "z.jpg"));

        TestEnv.Click(TestEnv.All(v).OfType<ModernButton>().Single(b => b.Text == "Fullscreen"));
        Assert.Equal(FormBorderStyle.None, f.FormBorderStyle);
        var key = typeof(ViewControl).GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic)!;
        // ProcessCmdKey must report Escape as handled and leave fullscreen, bringing back the
        // sizable border saved when it began.
        Assert.True((bool)key.Invoke(v, new object[] { new Message(), Keys.Escape })!);
        Assert.Equal(FormBorderStyle.Sizable, f.FormBorderStyle);
        // After OnHide the texture id must be back to zero.
        v.OnHide();
        Assert.Equal(0, (int)Media.Get(v, "_textureId")!);
    });
}

/// <summary>
/// Drives FlyControl through MainForm and on its own, and reads its private loop, frame buffers and
/// rings by reflection.
/// </summary>
[Collection("Viewers UI")]
public class FlySectionTests
{
    /// <summary>
    /// Key presses and releases at once; holding a key needs separate down and up calls, as with W
    /// below.
    /// </summary>
    static void Key(Control gl, Keys k) { Media.Raise(gl, "OnKeyDown", new KeyEventArgs(k)); Media.Raise(gl, "OnKeyUp", new KeyEventArgs(k)); }
    static bool Shown(Control v, string part) => TestEnv.All(v).OfType<Label>().Any(l => l.Visible && l.Text.Contains(part));

    [Fact]
    public void MainFormOpensPhotosAndVideosInViewAndFly() => TestEnv.OnUi(() =>
    {
        var photo = Media.Make("pano.jpg", "-f lavfi -i testsrc2=s=64x32 -frames:v 1");
        var mp4 = Media.Make("clip.mp4", "-f lavfi -i testsrc2=s=64x32:r=10 -t 0.5 -pix_fmt yuv420p");
        using var f = new MainForm();
        f.Show(); Media.UiThread();
        var view = TestEnv.All(f).OfType<ViewControl>().Single();
        var fly = TestEnv.All(f).OfType<FlyControl>().Single();
        var gl = TestEnv.All(fly).OfType<OpenTK.WinForms.GLControl>().Single();

        f.OpenInView(photo);
        Media.Pump(() => Shown(view, "pano.jpg"));
        Assert.True(view.Visible && Shown(view, "64 × 32"));

        f.OpenInFly(photo);
        // Waits for an fps label that no longer reads " 0 fps", so frames are being drawn.
        Media.Pump(() => Shown(fly, "fps") && !Shown(fly, " 0 fps"));
        Assert.True(fly.Visible && gl.Visible && Shown(fly, "Rings 0/6"));
        Assert.True((bool)Media.Get(fly, "_running")!);

        // W stays held for 600 ms of pumping; the drone must then sit below z = 21 and still be
        // moving.
        Media.Raise(gl, "OnKeyDown", new KeyEventArgs(Keys.W));
        Media.Pump(() => false, 600);
        Media.Raise(gl, "OnKeyUp", new KeyEventArgs(Keys.W));
        var drone = (DroneState)Media.Get(fly, "_drone")!;
        Assert.True(drone.Position.Z < 21 && drone.Velocity.Length() > 1, drone.Position.ToString());
        // X must stop the drone at once, with no pumping.
        Key(gl, Keys.X);
        Assert.Equal(0f, ((DroneState)Media.Get(fly, "_drone")!).Velocity.Length());

        // F11 hides the sidebar; Escape must bring it back without stopping the loop.
        Key(gl, Keys.F11);
        Assert.False(((Control)Media.Get(f, "_sidebar")!).Visible);
        Key(gl, Keys.Escape);
        Assert.True(((Control)Media.Get(f, "_sidebar")!).Visible && (bool)Media.Get(fly, "_running")!);
        Key(gl, Keys.F);
        Key(gl, Keys.H);
        Assert.True(Shown(fly, "Walk") && Shown(fly, "WALK MODE"));

        // Opening a video switches the same FlyControl to frames from VideoPipe; the label shows
        // the detected projection.
        f.OpenInFly(mp4);
        Media.Pump(() => Shown(fly, "Auto: Equirect"));
        var first = Media.Get(fly, "_frontFrame");
        // Each new decoded frame replaces the _frontFrame reference, so a change of reference
        // means frames arrive.
        Media.Pump(() => !ReferenceEquals(first, Media.Get(fly, "_frontFrame")));
        Assert.NotSame(first, Media.Get(fly, "_frontFrame")); // VideoPipe frames reach the section
        Assert.Contains("ready", f.Controls.OfType<StatusStrip>().Single().Items.Cast<ToolStripItem>().Last().Text);
        // The frame the UI takes to upload stays as it was: the pump decodes the next ones into other buffers.
        Media.Pump(() => (bool)Media.Get(fly, "_frameDirty")!);
        byte[] taken;
        // Taking _frameLock while reading _frontFrame and uploading it freezes that buffer as the
        // one just taken.
        lock (Media.Get(fly, "_frameLock")!) { taken = (byte[])Media.Get(fly, "_frontFrame")!; typeof(FlyControl).GetMethod("UploadVideoFrame", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(fly, null); }
        var seen = (byte[])taken.Clone();
        // For up to a second, any write from the decoder into the taken buffer would show up as a
        // difference from the copy.
        for (var sw = Stopwatch.StartNew(); sw.ElapsedMilliseconds < 1000 && taken.SequenceEqual(seen);) Thread.Sleep(20);
        Assert.True(taken.SequenceEqual(seen), "the pump wrote into the frame being uploaded");

        // Projection override: the pipe restarts as EAC and frames keep coming (the session does not end).
        typeof(FlyControl).GetField("_projOverride", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(fly, InputFormat.Eac360);
        // The method returns a Task; pumping until it completes lets its continuations run on the
        // test thread.
        var restart = (Task)typeof(FlyControl).GetMethod("RestartVideoPipeAsync", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(fly, null)!;
        Media.Pump(() => restart.IsCompleted);
        first = Media.Get(fly, "_frontFrame");
        Media.Pump(() => !ReferenceEquals(first, Media.Get(fly, "_frontFrame")), 3000);
        Assert.True(Shown(fly, "Manual: EAC") && (bool)Media.Get(fly, "_running")!);
        Assert.NotSame(first, Media.Get(fly, "_frontFrame"));

        // Moving to another section must stop the loop and drop _videoPipe.
        f.NavigateTo("Logs"); // leaving pauses the loop and ends the video engine
        Assert.False((bool)Media.Get(fly, "_running")!);
        Assert.Null(Media.Get(fly, "_videoPipe"));
    });

    [Fact]
    public void FlyRefusesOtherFilesAndFlagsPassedRings() => TestEnv.OnUi(() =>
    {
        using var f = new Form { Size = new Size(1000, 650) };
        var fly = new FlyControl { Dock = DockStyle.Fill };
        f.Controls.Add(fly); f.Show(); Media.UiThread();
        var txt = Path.Combine(TestEnv.NewDir("fly"), "notes.txt");
        File.WriteAllText(txt, "x");
        var drop = new DataObject(DataFormats.FileDrop, new[] { txt });
        // The drop goes straight to the DropZone, whose handler must refuse the text file with a
        // plain message.
        Media.Raise(TestEnv.All(fly).OfType<DropZone>().Single(), "OnDragDrop", new DragEventArgs(drop, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
        Media.Pump(() => Shown(fly, "Fly needs a 360 photo"));
        Assert.True(Shown(fly, "Fly needs a 360 photo"));

        fly.LoadMedia(Media.Make("p.png", "-f lavfi -i testsrc2=s=64x32 -frames:v 1"));
        Media.Pump(() => (bool)Media.Get(fly, "_running")!);
        var rings = (Ring[])Media.Get(fly, "_rings")!;
        var check = typeof(FlyControl).GetMethod("CheckRings", BindingFlags.Instance | BindingFlags.NonPublic)!;
        var r = rings[2];
        // Moving from one side of the ring's plane to the other through its centre counts as one
        // pass.
        check.Invoke(fly, new object[] { r.Center - r.Normal, r.Center + r.Normal });
        // Crossing back the other way must not count again, so the HUD shows Rings 1/6.
        check.Invoke(fly, new object[] { r.Center + r.Normal, r.Center - r.Normal });
        Assert.True(r.Passed && !rings[0].Passed);
        Assert.Contains(TestEnv.All(fly).OfType<Label>(), l => l.Text.Contains("Rings 1/6"));
        // Crossing through the remaining rings completes all six; ring 2, already passed, is not
        // counted twice.
        foreach (var g in rings) check.Invoke(fly, new object[] { g.Center - g.Normal, g.Center + g.Normal });
        Assert.True(Shown(fly, "Course complete"));
        fly.OnHide();
    });
}
