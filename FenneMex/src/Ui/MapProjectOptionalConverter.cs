/*
 * Turns a collection of map projects into a list for a selection control. The list starts with a
 * shared "Not assigned" entry whose Name and Project are null, followed by one entry per project
 * using its name as both display and name. Only one-way conversion is provided.
 */
using FenneMex.MapServer;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Data;

namespace FenneMex.Ui
{
    [ValueConversion(typeof(ObservableCollection<MapProject>), typeof(List<MapProjectOptional>))]
    public class MapProjectOptionalConverter : IValueConverter
    {
        /// <summary>
        /// The same instance heads every list returned by Convert.
        /// </summary>
        public static readonly MapProjectOptional NotAssignedVessel = new MapProjectOptional()
        {
            DisplayName = "Not assigned",
            Name = null,
            Project =
        null
        };

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null value, or one of another type, leaves projects null, and the loop below then
            // throws.
            var projects = value as ObservableCollection<MapProject>;
            var newValue = new List<MapProjectOptional>();
            newValue.Add(NotAssignedVessel);
            foreach (var project in projects)
                newValue.Add(new MapProjectOptional() { DisplayName = project.Name, Name = project.Name, Project = project });
            return newValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException("MapProjectOptionalConverter.ConvertBack: Not implemented");
        }
    }
}
