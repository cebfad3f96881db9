// Namespaces the files' usings name that hold no types yet.
namespace DordaRia.Ai { }
namespace DordaRia.Core { }
namespace DordaRia.Forms { }
namespace DordaRia.Services { }
namespace DordaRia.Tools { }
