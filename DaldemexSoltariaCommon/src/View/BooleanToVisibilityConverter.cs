using System;
using System.Windows;
using System.Windows.Data;

namespace Daldemex.Soltaria.Common.View
{
    /// <summary>
    /// Class to convert a blaean value to visbilty value
    /// </summary>
    public class BooleanToVisibilityConverter : IValueConverter
    {
        #region Methods

        /// <summary>
        /// Converstion of Boolean to visibility state
        /// </summary>
        /// <param name="value">input value</param>
        /// <param name="targetType">target type not used</param>
        /// <param name="parameter">contains negation value (true/false)</param>
        /// <param name="culture">culture</param>
        /// <returns>visibility state</returns>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Without a parameter the mapping is direct: true gives Visible and false gives
            // Collapsed.
            var negate = false;
            if (parameter != null)
            {
                // The parameter must read "true" or "false" in any case; any other text makes
                // bool.Parse throw.
                negate = bool.Parse(parameter.ToString());
            }
            // The cast throws if the bound value is null or not a bool.
            var v = (bool)value;
            //Bei Parameter = true kehren wir true und false in der ausgabe einfach um.
            return (v && !negate) || (!v && negate) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Not supported
        /// </summary>
        /// <param name="value">value not used</param>
        /// <param name="targetType">targt type not used</param>
        /// <param name="parameter">parameter not used</param>
        /// <param name="culture">culture not used</param>
        /// <returns>nothing</returns>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // One-way only, so bindings that push back to the source fail.
            throw new NotSupportedException();
        }

        #endregion Methods
    }
}
