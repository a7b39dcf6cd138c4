/*
 * Combines several bound values into one Boolean. The result is true only when there is at least
 * one value and every value unboxes to true. Converting back is not supported.
 */
using System;
using System.Linq;
using System.Windows.Data;
using System.Globalization;
namespace _Talteto.Setup.ProductInformation.Converters
{
    public class MultiBoolConverter : IMultiValueConverter
    {
        public virtual Object Convert( Object[] values, Type targetType, Object parameter, CultureInfo culture)
        {
            // Empty input gives false. A value that is not a boxed Boolean makes the cast throw.
            if(values.Length == 0 || !values.All(value => (Boolean)value ))
                return false;
            return true;
        }

        public Object[] ConvertBack(Object value, Type[] targetTypes, Object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
