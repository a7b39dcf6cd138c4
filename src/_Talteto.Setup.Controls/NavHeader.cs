/*
 * A label that holds header text and product details as dependency properties, so its default
 * style can bind to them. Title and Description are set one by one. The four product fields are
 * filled together by assigning an IProductInformation object.
 */
using System.Windows;
using System.Windows.Controls;
using _Talteto.Setup.Core;

namespace _Talteto.Setup.Controls
{
    public class NavHeader : Label
    {
        /// <summary>
        /// Each property is registered with a null default, so any field that has not been set
        /// reads as null.
        /// </summary>
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(NavHeader), new UIPropertyMetadata(null));
        public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register("Description", typeof(string), typeof(NavHeader), new UIPropertyMetadata(null));
        public static readonly DependencyProperty ProductBaseNameProperty = DependencyProperty.Register("ProductBaseName", typeof(string), typeof(NavHeader), new UIPropertyMetadata(null));
        public static readonly DependencyProperty ProductNameProperty = DependencyProperty.Register("ProductName", typeof(string), typeof(NavHeader), new UIPropertyMetadata(null));
        public static readonly DependencyProperty ProductVersionProperty = DependencyProperty.Register("ProductVersion", typeof(string), typeof(NavHeader), new UIPropertyMetadata(null));
        public static readonly DependencyProperty CompanyProperty = DependencyProperty.Register("Company", typeof(string), typeof(NavHeader), new UIPropertyMetadata(null));

        static NavHeader() 
        {
            // Without this override, the theme lookup would use Label's style rather than one
            // keyed to NavHeader.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(NavHeader), new FrameworkPropertyMetadata(typeof(NavHeader)));
        }

        /// <summary>
        /// This property can only be written. It copies four values onto the product properties,
        /// with Version going to ProductVersion, and leaves Title and Description as they were. A
        /// null value throws at the first member access.
        /// </summary>
        public IProductInformation ProductInformation
        {
            set
            {
                Company = value.Company;
                ProductBaseName = value.ProductBaseName;
                ProductName = value.ProductName;
                ProductVersion = value.Version;
            }
        }

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public string Description
        {
            get => (string)GetValue(DescriptionProperty);
            set => SetValue(DescriptionProperty, value);
        }

        public string Company
        {
            get => (string)GetValue(CompanyProperty);
            // The setter is internal, so code outside this assembly fills this field through
            // ProductInformation rather than setting it on its own.
            internal set => SetValue(CompanyProperty, value);
        }

        public string ProductBaseName
        {
            get => (string)GetValue(ProductBaseNameProperty);
            internal set => SetValue(ProductBaseNameProperty, value);
        }

        public string ProductName
        {
            get => (string)GetValue(ProductNameProperty);
            internal set => SetValue(ProductNameProperty, value);
        }

        public string ProductVersion
        {
            get => (string)GetValue(ProductVersionProperty);
            internal set => SetValue(ProductVersionProperty, value);
        }
    }
}
