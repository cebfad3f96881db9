/*
 * Holds a fixed, in-code list of user-facing release notes, one entry per version. Each entry is
 * built from a version string, a second display string and an array of note lines. The list is
 * made once, when the static class is first used, and the same instance is handed back on every
 * read. The entries are plain data, and nothing here parses, compares or sorts them.
 */
using System.Collections.Generic;

namespace DordaRia.Sections;

/// <summary>
/// User-facing release notes. Newest first.
/// </summary>
public static class ReleaseNotes
{
    public static IReadOnlyList<ReleaseEntry> All { get; } = new[]
    {
        new ReleaseEntry("1.0.23", "October 7, 2026", new[]
        {
            "New: ✂ FilmCraft Editor — a real pro multitrack NLE inside DordaRia, powered by the open-source FilmCraft engine (pure Rust, MIT/Apache-2.0): media bin, program monitor, and a multitrack timeline with razor cuts (linked audio follows), ripple delete, roll-trim by dragging edit points, clip drag-to-move, markers, undo/redo, and timecode-accurate playback.",
            "New: export straight from the timeline — H.264, H.265, ProRes, or WAV, with hardware encoding on Auto (NVENC on your RTX 5070 Ti when available) and live progress + cancel. Projects save as .fcproj.",
            "The FilmCraft engine ships as filmcraft_orbit_ffi.dll beside the exe (same convention as ffmpeg.exe); attribution in THIRD-PARTY-FILMCRAFT.txt. If the DLL is ever missing, the editor runs in a clearly-labeled preview mode instead of breaking.",
        }),
        new ReleaseEntry("1.0.22", "October 7, 2026", new[]
        {
            "New: 🧪 Toolbox section — 20 new workflow tools: Quick Cut (lossless), GIF & WebP maker, timelapse builder, snapshot gallery, subtitle burn-in, audio swap, batch rename, export presets, watch-folder auto-import, horizon leveler, rotate/flip, video scopes, telemetry extractor, long-exposure stack, metadata inspector, loudness report, duplicate-frame remover, reverse, deflicker, and retime-to-duration.",
            "New: 🤖 AI Lab section — 16 on-device AI tools: AI Auto-Chapters (TransNetV2 cuts + chapter writer), Highlight Reel 2.0 (people-weighted), AI Thumbnail Picker, AI Auto-Tagging (zero-shot EmbeddingGemma 2 tags), Describe-It Reel Builder (\"make a 45 second sunset reel\" → Movie Mixer storyboard), AI Transcription (faster-whisper, MIT, GPU), spoken-word transcript search, AI near-duplicates, AI reframe score, AI mood LUTs, silence cutter, stabilization advisor, upscale A/B compare, smart 16:9 crop, AI scene summary, AI quality score, and Best-of-Day collections.",
            "New: Library upgrades — star ratings, AI quality badges on thumbnails, hover-zoom previews, breadcrumb navigation, drag-and-drop folders to watch, skeleton shimmer while scanning, richer empty states, and right-click “🤖 More like this” (embedding similarity).",
            "New: Player upgrades — 📷 snapshot button (S) with gallery, 📑 chapter-at-playhead button (C), F fullscreen; Movie Mixer gains a “👤 People first” toggle (RF-DETR person probes re-rank the draft and tag face-aware framing).",
            "New: appearance system — 3 themes (Midnight, Arctic, Dusk), 6 accent colors, 4 text sizes, all live-switched and remembered (About → Appearance, or Ctrl+,). Plus: Ctrl+K command palette, F1 shortcut cheat-sheet, Ctrl+1…9 section jumps, toast notifications, animated buttons and toggles, splash screen, and a status footer showing real GPU (DirectML) + Python sidecar state.",
            "All AI runs on-device on your GPU (DirectML / CUDA sidecar) with CPU fallback — nothing is uploaded. New models download once on first use; faster-whisper is MIT-licensed.",
        }),
        new ReleaseEntry("1.0.21", "October 6, 2026", new[]
        {
            "New: 🧠 Smart search in the Library — describe the shot in words (“find the shot where the sunset hits the ocean”) and the AI ranks your footage by meaning, not just filenames. Double-click a result to open it in the Player.",
            "New: 🔎 “Similar” on every Movie Mixer storyboard card — find library shots that look like the selected one (subjects, scenes, mood) and add them straight to the storyboard to pair in your mix.",
            "New: AI caption enrichment (opt-in) — the on-device scene/subject AI describes each video once, so search knows what's actually in the footage. Cached forever; filenames + technical facts always work without it.",
            "Powered by EmbeddingGemma 2 (Apache-2.0) running on your GPU via the shared Python sidecar — the ~1.5 GB model downloads once on first use (SHA-256 verified), never bundled. Works on CPU too (slower). Your library's search index is cached per file, so only new or changed shots ever re-embed. No Python or no GPU → a clear message; the rest of the app works exactly as before.",
        }),
        new ReleaseEntry("1.0.20", "October 6, 2026", new[]
        {
            "Fixed (license): the AI Upscale model 4x-UltraSharp v2 that v1.0.19 shipped is actually CC-BY-NC-SA-4.0 (non-commercial) — confirmed against the author's own repo and OpenModelDB — so it has been removed completely and replaced with Real-ESRGAN x4plus (BSD-3-Clause), the same license-clean model Max2Studio uses. Same 4× AI upscaling, same tiled VRAM-safe pipeline with the 360° seam fix, new download on first use (~34 MB).",
            "Fixed: CREDITS.txt now carries the correct attributions for every model.",
        }),
        new ReleaseEntry("1.0.19", "October 6, 2026", new[]
        {
            "New: AI Frame Interp — RIFE v4.26 (MIT) invents in-between frames on your GPU via DirectML: turn 30 fps into buttery 60 fps, or make 4× slow motion. A new Utilities card; the model downloads once on first use.",
            "New: AI Upscale in Enhance — 4x-UltraSharp v2 (CC-BY-4.0) rebuilds real detail instead of just stretching pixels. Tiled for VRAM with horizontal wrap padding at tile edges, so 360° footage gets no seam.",
            "New: AI Denoise in Enhance — DeJPG SRFormer (CC-BY-4.0) removes compression blockiness and sensor noise from old or low-bitrate footage before upscaling.",
            "New: Tripod Remover gains an AI Inpaint (LaMa, Apache-2.0) mode that rebuilds the ground under your tripod instead of blurring it.",
            "Changed: subject detection moved from YOLOv8n (AGPL-3.0) to RF-DETR Nano (Apache-2.0) — better detections for Studio tracking and Movie Mixer auto-framing, with a license clean for this app. Your old yolov8n.onnx still works as a fallback.",
            "Note: the new AI models download once on first use (SHA-256 verified) so the app download stays small. GFPGAN face restore was evaluated but not shipped — no license-clean ONNX export exists yet.",
        }),
        new ReleaseEntry("1.0.18", "September 30, 2026", new[]
        {
            "New: Movie Mixer now auto-frames 360° footage — the AI watches each shot and aims a virtual camera at the person, subject, or most interesting area (falling back through saliency and motion to a level view), so your reel is a real movie, not a panorama. Storyboard cards show an AI-framed badge and preview the framed shot.",
            "Fixed: Movie Mixer can no longer export the whole 2:1 panorama — every 360° shot renders through a flat virtual camera that follows a smooth, wrap-aware camera track.",
            "Fixed: GoPro Max2 stitching, verified pixel-perfect against a real untouched Max2 .360 sample — seams are clean in Convert, Player, Fly, and all Utilities.",
            "Fixed: the 360° player camera was rebuilt on a conventional view/projection model (a hidden 90° orientation error is gone), with a visible message and flat fallback if your GPU's OpenGL ever fails.",
            "Fixed: Studio playback could show the wrong playhead time or crash at loop end — the clip-start capture bug is fixed, and Studio falls back to a flat preview if 3D fails.",
        }),
        new ReleaseEntry("1.0.17", "September 30, 2026", new[]
        {
            "Fixed: AI Grade failing on Windows with 'Permission denied' writing its temp frames — the file is now closed before FFmpeg reads it.",
        }),
        new ReleaseEntry("1.0.16", "September 30, 2026", new[]
        {
            "New: interactive 3D 360° playback in the Player — drag to look around, scroll to zoom, double-click for fullscreen, with a 3D/Flat toggle and automatic flat fallback.",
            "Fixed: the app is fully self-contained again — no '.NET install required' dialog on launch.",
            "Fixed: the auto-updater now syncs the FFmpeg and AI-model payload on every update and cleans up old update files safely.",
        }),
        new ReleaseEntry("1.0.15", "September 30, 2026", new[]
        {
            "Fixed: GoPro Max2 stitching lines — the .360 unwrapper was stacking the two EAC strips raw, which tore the seams between cube faces. Each strip's three true faces are now cropped out (accounting for GoPro's wider stitch-blend center face) and rebuilt into a clean 3×2 EAC before unwrapping. Applies to Convert, Player, Fly, and all Utilities.",
            "Removed: the Dual Fisheye projection mode is gone everywhere — GoPro .360 files are EAC, not fisheye, and the fisheye path only produced warped output.",
        }),
        new ReleaseEntry("1.0.14", "September 30, 2026", new[]
        {
            "New: dedicated ▶ Player section — double-clicking a video in the Library now opens it in a proper video player (play/pause, seek bar, volume, fullscreen, 360° unwrapping with sound) instead of the Fly drone simulator. You can still open footage in Fly from the right-click menu.",
            "New: the Convert queue now shows a thumbnail next to each file's name, so you can see what you're converting at a glance.",
            "Fixed: 8K encoding on NVIDIA GPUs — H.264 NVENC tops out at 4096px wide, so 7680×3840 conversions used to fall back to the slow CPU. The converter now automatically switches to H.265/HEVC NVENC for GPU-speed 8K encodes.",
        }),
        new ReleaseEntry("1.0.13", "September 30, 2026", new[]
        {
            "Fixed: GoPro .360 conversions failing with muxer error -22 — the converter no longer tries to copy the camera's unsupported tmcd data track into the MP4 (your gpmd telemetry is still preserved).",
            "Fixed: conversions failing when the output folder didn't exist or wasn't writable — the folder is now created and write-tested before FFmpeg starts.",
            "Fixed: GPU encoding failures now show the real encoder error message instead of just 'Conversion failed!', so you can see exactly what went wrong.",
        }),
        new ReleaseEntry("1.0.12", "September 30, 2026", new[]
        {
            "Fixed: utilities keep 360° video as 360° — running a 360° clip through Trim, Slow-mo, Hyperlapse, Stabilize, Color Grade, AI Grade, Auto Highlights, Enhance, Format Convert, Proxy, Boomerang, Speed Ramp, Motion ND, Nadir Patch, GPS Overlay, Merge or Split no longer flattens it into a badly-stitched flat video. Every tool now unwraps GoPro .360 / dual-fisheye sources to proper equirectangular and re-attaches the 360° tag, so players keep treating the output as 360°.",
            "Fixed: Bullet Time crashing with 'Cannot allocate memory' on 8K 360° files — the 60 fps motion smoothing now runs on the output-sized frame instead of the full 8K sphere (4× less memory, same punched-in quality).",
            "Fixed: tools failing on GoPro files with 'Unsupported channel layout ambisonic' — the spatial-audio track is no longer fed to the AAC encoder; only the regular stereo track is kept.",
            "Fixed: GPS Overlay's telemetry extraction now reports the real ffmpeg error when the track can't be read, instead of a confusing 'could not find path' message.",
            "New: encoder choice in Utilities — Auto (uses your NVIDIA GPU when available), NVIDIA GPU (NVENC, forced), or CPU only. On your RTX card, forcing the GPU gives the fastest encodes.",
            "Fixed: the app now tells you exactly why the GPU encoder isn't being used (old driver, no NVENC device, ffmpeg build without NVENC…) instead of silently falling back to the CPU.",
            "Fixed: the NVENC check is now two-stage — it first confirms your GPU can do NVENC at all, then checks your output size, so an 8K limit can't masquerade as 'no GPU'. Failure messages now say what to actually do (update NVIDIA driver, reinstall, reboot).",
        }),
        new ReleaseEntry("1.0.11", "September 29, 2026", new[]
        {
            "Fixed: upside-down panoramas — removed an incorrect texture flip from the View and Fly sections.",
            "New: sharper panoramas with up to 8× anisotropic filtering; loading a new photo resets the zoom so it never looks cropped.",
            "Fixed: the Library now skips tiny placeholder/corrupt files (photos under 64 KB, videos under 256 KB).",
            "New: the Fly drone is now a detailed DJI Mavic-style quadcopter (folding arms, spinning props, gimbal camera) on your 360° footage.",
            "Fixed: Convert failures now log the full error message instead of just the first line, plus a post-run check that the output file actually exists.",
        }),
        new ReleaseEntry("1.0.10", "September 29, 2026", new[]
        {
            "New: 🎬 four new Studio transitions — Blur dissolve, Whip pan, Barrel roll (the outgoing clip spins 360° as the next fades in), and Tiny planet (your clip folds into a planet, then unfolds into the next).",
            "New: 🛰\uFE0F one-click shot templates — Orbit (full 360° camera spin), Sky Flip (the world flips overhead), Clone Trail (dreamy motion echoes), and Planet Invert (the sky becomes a floating planet). No keyframes required.",
            "New: 🌊 Motion ND — cinematic motion blur for biking/driving/action footage, simulating a real ND filter (Subtle / Cinematic / Dreamy).",
            "New: ⏩ Speed Ramp — the action-movie move: glide from 4× hyperspeed into 0.25× slow motion with Smooth, Linear or Punch curves. Audio stays in sync.",
            "New: 🤖 Auto Highlights — the app watches your footage (shot detection + subject saliency), scores each moment, and cuts a highlight reel with smooth crossfades. Runs fully on-device.",
            "New: ✨ AI Grade — one-click learned color enhancement for flat-looking footage, with Subtle/Balanced/Full strength. Runs fully on-device.",
            "New: ⚡ GPU acceleration for AI — on PCs with an Nvidia GPU (like the RTX 5070 Ti) the AI tools run on DirectML; everything still falls back to CPU automatically if no GPU is available.",
            "Fixed: clipped menus and toolbars — the whole app got a layout-hardening pass (DPI-aware scaling, breathing room around toolbars, auto-sized labels and dialogs) so nothing gets cut off at 125–150% display scaling.",
            "New: 🎬 Movie Mixer — drop in several videos, pick a vibe (Epic / Action / Chill / Story), and the AI cuts a first-draft storyboard. Tap cards to keep or cut, reorder, trim the edges, add transitions and music — no timeline.",
            "New: 🗂\uFE0F Clip Sorter — the fast triage lane: the AI finds every shot in your footage and you swipe through them one at a time (Keep / Skip, arrow keys work). Send the keepers straight to the Movie Mixer.",
            "New: 🎯 Bullet Time now locks onto your subject for the entire shot — the AI tracks them through the whole clip and the camera follows, instead of sitting still.",
            "Fixed: About > Check for updates actually works now — it checks a live update feed and installs new versions in place (the app closes and reopens itself on the new version).",
        }),
        new ReleaseEntry("1.0.9", "September 29, 2026", new[]
        {
            "New: 🎞 Studio — a built-in 360° video editor. Timeline with drag-to-trim clips, reorder, per-clip speed (slow-mo to hyper), five transition styles, 360° camera keyframes (yaw/pitch/roll/zoom), titles, and background music. Frame-accurate preview as you scrub.",
            "New: 🌀 Bullet Time — swing the camera around your subject and freeze the orbit mid-spin: 25/50% slow-mo, buttery 60 fps motion smoothing, punched-in cinematic framing.",
            "New: 👇 Nadir Patch — covers the tripod/selfie-stick at the bottom of your 360° shot (soft blur, mirrored ground, or fade to black), with adjustable size.",
            "New: 🤖 on-device AI subject tracking — the app watches your footage and keeps the virtual camera locked on the person, no cloud, nothing uploaded.",
            "New: ✨ on-device AI captions — the app spots who is in your footage (\"A person with a dog\") and drops it in as an editable title.",
            "New: horizon leveling (roll) everywhere — Reframe, Vertical Export and Studio keyframes can straighten a tilted horizon.",
            "Fixed: GPS Overlay couldn't find the GPS track on converted MP4s — Convert now keeps the telemetry, and GPS Overlay can pull the track from the original .360 automatically.",
            "Fixed: Convert used to silently drop the camera's GPS/telemetry track — it's now preserved in every conversion.",
        }),
        new ReleaseEntry("1.0.8", "September 29, 2026", new[]
        {
            "New: Utilities effects (Reframe, Tiny Planet, Vertical, Keyframe Reframe) now accept raw GoPro .360 files directly — the same automatic EAC unwrap the player and Convert use is applied before the effect, so Convert-first is no longer required.",
            "Improved: the tool log tells you what projection was detected (\"GoPro .360 (two EAC strips) — unwrapping automatically\") before the effect runs.",
        }),
        new ReleaseEntry("1.0.7", "September 29, 2026", new[]
        {
            "New: the player now detects your video's projection automatically — GoPro .360 EAC (one or two streams), dual fisheye, or plain equirect — and unwraps it correctly. Two-stream GoPro .360 files were being decoded as fisheye, which produced warped garbage; verified fixed against real Max footage.",
            "New: a Projection button in the Fly tab lets you override the playback mode by hand (Auto-detect, Equirectangular 360°, GoPro EAC, Dual fisheye) if a file ever guesses wrong.",
            "Fixed: 360° video orientation — sky stays up, the horizon stays level.",
            "Fixed: the 360 sphere now follows your camera, so moving no longer warps or stretches the video.",
            "New: zoom — mouse wheel or +/- keys (25°–110°), shown on the HUD.",
            "Fixed: conversions and tools failed with 'Error opening output file: No such file or directory' — every output folder is now created right before the video engine starts.",
            "Note: the About > Check for updates button still needs a permanent home for the update file — until then, new versions keep arriving as download links.",
        }),
        new ReleaseEntry("1.0.6", "September 29, 2026", new[]
        {
            "Fixed: the About section's Check for updates button now genuinely works — it reads the update info from a file on GitHub, downloads the new version, installs it, and reopens the app by itself. (The v1.0.5 button couldn't reach the update info; this one can.)",
            "Fixed: the Fly tab's panorama could show a black screen and never start rendering — the render loop was checking the wrong condition.",
            "Fixed: the Utilities Contact Sheet tool crashed with 'The input string … was not in a correct format' when reading the thumbnail-size option.",
            "Fixed: the GPS Overlay analysis failed because its scratch folder was never created.",
            "Fixed: tools like Color Grade and Reframe failed on GoPro .360 files with 'exit -22' — the GoPro's extra ambisonic audio track broke the audio encoder. Tools now use the main audio track, downmixed to stereo.",
            "Fixed: tools failed with 'No such file or directory' when the output folder had been renamed or unplugged — it's now recreated automatically.",
            "Fixed: the Convert screen's bottom toolbar overlapped the log box — a layout-ordering bug also found and fixed in the Library section (sidebar, collections list, inspector) and the app's main sidebar.",
            "Fixed: buttons now shrink their text to fit instead of cutting it off.",
            "New: the Fly tab is fully mouse-controllable — hold the right mouse button to fly forward, scroll the wheel to climb/descend, left-drag still steers.",
            "New: the Fly tab has a ⏹ Stop button (X key) that halts the drone into a hover, and a ⛶ Full button (F11) that hides the app chrome for a full-view flight — Esc steps back out.",
            "New: the Fly and Sync sections now write to the Logs section too, so problems there leave a trail.",
        }),
        new ReleaseEntry("1.0.5", "September 29, 2026", new[]
        {
            "New: the video engine (ffmpeg) now ships inside the zip next to the app — no first-run download needed, Convert and video tools just work.",
            "New: a Logs section shows every log file in one place (startup, convert, utilities, updates) — handy when something goes wrong.",
            "Fixed: the video engine download now retries automatically and reports the real error instead of a truncated one.",
            "Fixed: the View section's bottom toolbar had almost no vertical breathing room — it now has space so buttons can't get clipped.",
        }),
        new ReleaseEntry("1.0.4", "September 28, 2026", new[]
        {
            "Fixed: the Utilities section failed to load on real PCs — the split-pane's minimum sizes were applied before layout ran (same bug class as the startup crash). They are now applied after the window is laid out.",
            "Fixed: interface scaling on 4K / high-DPI displays — the app now renders at a consistent scale instead of showing overlapping text.",
        }),
        new ReleaseEntry("1.0.3", "September 28, 2026", new[]
        {
            "The startup log now records the app version, so it's always clear which build produced it.",
            "The app now launches maximized (full screen).",
            "Hardened startup: every section is now built defensively — if any section ever fails while loading, the app still opens and shows an error panel for that section instead of closing.",
        }),
        new ReleaseEntry("1.0.2", "September 28, 2026", new[]
        {
            "Fixed: the app closed immediately on launch (Utilities split-pane position was set before layout ran — now applied after the window is laid out).",
        }),
        new ReleaseEntry("1.0.1", "September 28, 2026", new[]
        {
            "Startup diagnostics — if the app can't open, it now shows exactly what went wrong and saves a startup.log, instead of closing silently.",
        }),
        new ReleaseEntry("1.0.0", "September 28, 2026", new[]
        {
            "Library — browse, search and inspect your footage; lazy thumbnails, collections, and SHA-256 duplicate finder.",
            "Sync — offload the camera with SHA-256 verification, YYYY-MM-DD organization, proxy skipping, and safe delete-after-verify.",
            "Convert — GoPro .360 → 8K/4K equirectangular MP4 with 360° metadata injection; NVIDIA NVENC GPU encoding with automatic CPU fallback, overnight scheduler, and sleep prevention.",
            "View — open GoPro 2:1 photos directly in a 360° viewer with inertia look, zoom, tiny-planet mode, slideshow and fullscreen.",
            "Fly — walk or fly a drone inside your 360 photos and videos; six rings to fly through with HUD and chime.",
            "Utilities — 19 creator tools: 360 reframe, tiny planet video, hyperlapse, stabilize, slow motion, boomerang, trim/split, merge, contact sheet, audio toolkit, enhance/upscale, format converter, metadata doctor, proxy generator, GPS dashboard overlay from GoPro telemetry, keyframe reframe studio, vertical social export, cinematic color presets, plus an SD-card speed benchmark.",
            "Quest Share — stream your videos to Quest 3 over Wi-Fi with a built-in HTTP server, seekable playback and thumbnails.",
            "Control — remote-control the camera over Bluetooth (Open GoPro BLE v2.0): record, photo, presets, highlights, battery and SD status.",
            "Upload — upload 360° videos to YouTube with resumable uploads, privacy controls, and a filmstrip thumbnail picker.",
        }),
    };
}
