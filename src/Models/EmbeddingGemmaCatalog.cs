namespace DordaRia.Models;

/// <summary>
/// Pinned model revision, identity, and download set for the optional on-device media-management AI pack.
/// </summary>
public static class EmbeddingGemmaCatalog
{
    /// <summary>The pinned Hugging Face repository — never the floating "latest" branch.</summary>
    public const string Repo = "google/embeddinggemma-2";

    /// <summary>The exact commit SHA the catalog is pinned to.</summary>
    public const string Revision = "914f7f89142e33e77833254d9c9b90c3cef7303b";

    public const string WeightsLicense = "Apache-2.0";
    public const string WeightsLicenseUrl = "https://huggingface.co/google/embeddinggemma-2";

    /// <summary>The embedding output size.</summary>
    public const int EmbedDims = 256;

    /// <summary>The folder downloaded weights live under, relative to the user's own app-data weights root.</summary>
    public const string WeightSubdir = "embeddinggemma2";

    /// <summary>The pinned model file and its exact size for the install-progress readout.</summary>
    public const string ModelFileName = "model.safetensors";

    public const long ModelFileSizeBytes = 1488915288;

    /// <summary>The expected SHA-256 of <see cref="ModelFileName"/>.</summary>
    public const string ModelFileSha256 = "197a32965d4b1105faf060417baa899e193fb73cd401f42ec9295234d5553d79";

    /// <summary>The approximate size of the full download set, dominated by the model file.</summary>
    public const long ApproxDownloadBytes = 1530000000;

    public static string FileUrl(string file) => $"https://huggingface.co/{Repo}/resolve/{Revision}/{file}";

    /// <summary>Python packages used by the sidecar.</summary>
    public static readonly string[] SidecarPackages = ["sentence-transformers", "transformers", "huggingface_hub", "requests"];
}
