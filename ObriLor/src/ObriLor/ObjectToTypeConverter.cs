/*
 * A WPF value converter that ignores its input and always yields the string "Type1". Converting
 * back throws InvalidOperationException, so it suits only one-way bindings.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;

namespace ObriLor
{
    [ValueConversion(typeof(Object), typeof(String))]
    public class ObjectToTypeConverter : IValueConverter
    {

        public object Convert(object value,Type targetType, object parameter, CultureInfo culture)
        {

            return "Type1";
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new InvalidOperationException();
        }




    }
}
