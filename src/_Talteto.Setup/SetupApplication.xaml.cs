/*
 * WPF application class that picks a theme resource dictionary at startup and merges it into the
 * application's resources. OnStartup reads CommandLineParser.SetupOptions. EXTERNALTHEME loads a
 * loose XAML file found relative to the executable. Otherwise COMPANY plus COLORSCHEMA select
 * "themes/{theme}.{scheme}.xaml" from the assembly of WizardPage, or from a theme-named companion
 * assembly. When nothing loads, themes/generic.xaml is used. Every loader traces its exceptions
 * and returns null rather than throwing, so each step can fall through to the next.
 */
using _Talteto.Setup.Controls;
using _Talteto.Setup.Core;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Windows;
using System.Windows.Markup;


namespace _Talteto.Setup
{
    /// <summary>
    /// Interaction logic for SetupApplication.xaml
    /// </summary>
    public partial class SetupApplication
    {
        public SetupApplication()
        {
            InitializeComponent();
        }


        /// <summary>
        /// Example: WizardPage's assembly "Ui" with ThemeDictionaryLocation.ExternalAssembly, theme
        /// "Dark" and scheme "Blue" builds "/Ui.Dark, Version=..., Culture=...,
        /// PublicKeyToken=...;component/themes/Dark.Blue.xaml". The renamed name keeps the version
        /// and key of the original assembly.
        /// </summary>
        public static ResourceDictionary LoadThemeDictionary(Type t, string themeName, string colorScheme)
        {
            var exeAssembly = t.Assembly;
            var exeAssemblyName = exeAssembly.GetName();

            //
            //search theme dictionary assembly name
            //
            var customAttributes = exeAssembly.GetCustomAttributes(typeof(ThemeInfoAttribute), false);
            // Without a ThemeInfoAttribute the dictionary is looked up in t's own assembly.
            if (customAttributes.Length > 0)
            {
                var themeInfoAttribute = (ThemeInfoAttribute)customAttributes[0];

                //No themeDictionary
                if (themeInfoAttribute.ThemeDictionaryLocation == ResourceDictionaryLocation.None)
                {
                    return null;
                }

                //generate assembly name
                if (themeInfoAttribute.ThemeDictionaryLocation == ResourceDictionaryLocation.ExternalAssembly)
                {
                    // Only Name changes; FullName below still carries the original version,
                    // culture and public key token.
                    exeAssemblyName.Name = string.Concat(exeAssemblyName.Name, '.', themeName);
                }
                //else: use it from current assembly
            }

            //load theme dictionary
            var uri = new Uri("/" + exeAssemblyName.FullName + ";component/themes/" + themeName + "." + colorScheme + ".xaml",
                UriKind.Relative);
            try
            {
                // If the loaded root is not a ResourceDictionary, "as" yields null just as a load
                // failure does.
                return Application.LoadComponent(uri) as ResourceDictionary;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                return null;
            }
        }


        /// <summary>
        /// Fallback loader: unlike the themed overload, it ignores ExternalAssembly and always
        /// reads generic.xaml from t's own assembly; only ThemeDictionaryLocation.None stops it.
        /// </summary>
        public static ResourceDictionary LoadThemeDictionary(Type t)
        {
            var exeAssembly = t.Assembly;
            var exeAssemblyName = exeAssembly.GetName();

            //
            //search theme dictionary assembly name
            //
            var customAttributes = exeAssembly.GetCustomAttributes(typeof(ThemeInfoAttribute), false);
            if (customAttributes.Length > 0
                && ((ThemeInfoAttribute)customAttributes[0]).ThemeDictionaryLocation ==
                ResourceDictionaryLocation.None)
            {
                return null;
            }
            var uri = new Uri("/" + exeAssemblyName.FullName + ";component/themes/generic.xaml", UriKind.Relative);
            try
            {
                return Application.LoadComponent(uri) as ResourceDictionary;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                return null;
            }
        }


        /// <summary>
        /// Path.Combine returns the second argument unchanged when it is rooted, so an absolute
        /// fileName is used as given and a relative one is resolved against the executable's
        /// folder.
        /// </summary>
        public static ResourceDictionary LoadThemeFromFile(string fileName)
        {
            //get location of executing assembly
            var location = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            //is filename a full path?
            var fullFileName = fileName;
            if (location != null)
            {
                fullFileName = Path.Combine(location, fullFileName);
            }

            // A missing file returns null without a trace entry; only parsing is inside the try.
            if (File.Exists(fullFileName))
            {
                var xamlString = File.ReadAllText(fullFileName);
                try
                {
                    return XamlReader.Parse(xamlString) as ResourceDictionary;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.ToString());
                    return null;
                }
            }
            return null;
        }


        protected override void OnStartup(StartupEventArgs e)
        {
            // The base handler runs first, before the theme is chosen and merged.
            base.OnStartup(e);

            ResourceDictionary rd = null;
            //CommandLineArgs
            if (CommandLineParser.SetupOptions.ContainsKey("EXTERNALTHEME"))
            {
                //full path?
                rd = LoadThemeFromFile(CommandLineParser.SetupOptions["EXTERNALTHEME"]);
            }
            else
            {
                var theme = string.Empty;
                var colorSchema = string.Empty;

                if (CommandLineParser.SetupOptions.ContainsKey("COMPANY"))
                {
                    theme = CommandLineParser.SetupOptions["COMPANY"];
                }

                if (CommandLineParser.SetupOptions.ContainsKey("COLORSCHEMA"))
                {
                    colorSchema = CommandLineParser.SetupOptions["COLORSCHEMA"];
                }

                // Both values are required; with only one of them the themed lookup is skipped and
                // the default dictionary is used.
                if (theme != string.Empty && colorSchema != string.Empty)
                {
                    rd = LoadThemeDictionary(typeof(WizardPage), theme, colorSchema);
                }
            }

            //use default resource dictionary
            if (rd == null)
            {
                // Also reached when EXTERNALTHEME was given but its file was missing or failed to
                // parse.
                rd = LoadThemeDictionary(typeof(WizardPage));
            }

            if (rd != null)
            {
                // If even generic.xaml fails, no dictionary is merged and the application runs
                // with its existing resources.
                Resources.MergedDictionaries.Add(rd);
            }
        }
    }
}
