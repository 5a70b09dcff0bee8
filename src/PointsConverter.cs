/*
 * Turns a bound sequence of points into a new PointCollection for a Polyline's Points; the
 * conversion runs one way only.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace SPICE3PowerCalibrator
{
    /// <summary>
    /// Lets a Polyline bind its Points to an ObservableCollection of points.
    /// </summary>
    public class PointsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Copies the points once, so the Polyline shows only the points present at conversion
            // time.
            return new PointCollection((IEnumerable<Point>)value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any TwoWay binding using this converter throws here.
            throw new NotSupportedException();
        }
    }
}
