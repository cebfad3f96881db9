using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace DordaRia.Sections;

/// <summary>On-device scene analysis; its models live in <see cref="ModelDir"/>.</summary>
public static partial class AiAnalyzer
{
    /// <summary>The AI models' folder, next to the app.</summary>
    public static string ModelDir => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "models");

    /// <summary>The RF-DETR person detector (dets [1,Q,4] + labels [1,Q,91]).</summary>
    public static string DetectPath => Path.Combine(ModelDir, "rf-detr.onnx");
    /// <summary>The YOLOv8 detector (output0 [1,84,anchors]).</summary>
    public static string YoloPath => Path.Combine(ModelDir, "yolov8n.onnx");
    public static bool YoloReady => File.Exists(YoloPath);
    public static bool DetectReady => File.Exists(DetectPath) || YoloReady;
    /// <summary>The scene AI's model (the person detector) is installed.</summary>
    public static bool ModelsReady => DetectReady;

    /// <summary>How sure the detector is that a person is in the frame, 0..1.</summary>
    public static double PersonPresence(InferenceSession session, byte[] rgb, int w, int h) => Detect(session, rgb, w, h).Score;

    /// <summary>The most likely person: its confidence and box centre (0..1 of the frame). Reads either output layout:
    /// RF-DETR (boxes + class logits, person = class 1, ImageNet-scaled input) or YOLOv8 (rows cx,cy,w,h + class
    /// scores, person = class 0, input 0..1).</summary>
    internal static (double Score, double Cx, double Cy) Detect(InferenceSession session, byte[] rgb, int w, int h)
    {
        var meta = session.InputMetadata.First();
        var d = meta.Value.Dimensions;
        int mh = d.Length == 4 && d[2] > 0 ? d[2] : h, mw = d.Length == 4 && d[3] > 0 ? d[3] : w;
        bool detr = session.OutputMetadata.Count >= 2;
        float[] mean = detr ? new[] { 0.485f, 0.456f, 0.406f } : new[] { 0f, 0f, 0f };
        float[] std = detr ? new[] { 0.229f, 0.224f, 0.225f } : new[] { 1f, 1f, 1f };
        var x = new DenseTensor<float>(new[] { 1, 3, mh, mw });
        for (int y = 0; y < mh; y++)
            for (int c = 0; c < mw; c++)
            {
                int s = ((y * h / mh) * w + c * w / mw) * 3;
                for (int k = 0; k < 3; k++) x[0, k, y, c] = (rgb[s + k] / 255f - mean[k]) / std[k];
            }
        using var r = session.Run(new[] { NamedOnnxValue.CreateFromTensor(meta.Key, x) });
        (double Score, double Cx, double Cy) best = (0, 0.5, 0.5);
        if (detr)
        {
            var labels = r.First(o => o.Name.Contains("label")).AsTensor<float>();
            var boxes = r.First(o => !o.Name.Contains("label")).AsTensor<float>();
            int person = labels.Dimensions[2] > 80 ? 1 : 0;
            for (int q = 0; q < labels.Dimensions[1]; q++)
            {
                double p = 1 / (1 + Math.Exp(-labels[0, q, person]));
                if (p > best.Score) best = (p, boxes[0, q, 0], boxes[0, q, 1]);
            }
        }
        else
        {
            var o = r.First().AsTensor<float>();
            for (int n = 0; n < o.Dimensions[2]; n++)
                if (o[0, 4, n] > best.Score) best = (o[0, 4, n], o[0, 0, n] / mw, o[0, 1, n] / mh);
        }
        return best;
    }
}
