// [templates] Temporary: TemplateShowcase reads `using MdExplorer.Utilities;`, whose classes
// (DevelopmentConfigFile, HarnessLayout) other issues bring in; this file goes when they land.
namespace MdExplorer.Utilities { }
