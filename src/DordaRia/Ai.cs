namespace DordaRia.Ai { } // named by ToolboxControl's usings; holds no types yet
