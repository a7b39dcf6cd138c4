using System.Windows;

// Company themes come from the assemblies Setup.Controls.<COMPANY>; generic.xaml from this one.
[assembly: ThemeInfo(ResourceDictionaryLocation.ExternalAssembly, ResourceDictionaryLocation.SourceAssembly)]
