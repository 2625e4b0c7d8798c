using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Bribenia.Views
{
    /// <summary>
    /// Ancho de la barrita de avance bajo una celda: fracción 0..1 (la que muestra "0.#%") por el
    /// ancho de la celda (parámetro, 32 px si no se da). Fuera de rango se recorta.
    /// </summary>
    public sealed class PctToBarWidthConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double full = parameter != null && double.TryParse(parameter.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var w) ? w : 32;
            double pct = value is IConvertible c ? c.ToDouble(CultureInfo.InvariantCulture) : 0;
            return double.IsFinite(pct) ? Math.Clamp(pct, 0, 1) * full : 0.0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
    }

    /// <summary>Oculta lo que vale cero (o nada): la barra de avance solo aparece con avance registrado.</summary>
    public sealed class ZeroToCollapsedConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is IConvertible c && c.ToDouble(CultureInfo.InvariantCulture) != 0 ? Visibility.Visible : Visibility.Collapsed;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
    }

    /// <summary>Oculta el panel de una nota vacía o en blanco.</summary>
    public sealed class StringEmptyToCollapsedConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => string.IsNullOrWhiteSpace(value as string) ? Visibility.Collapsed : Visibility.Visible;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
    }

    /// <summary>
    /// Hijos de un capítulo en el árbol: sus partidas y luego sus subcapítulos (el orden de
    /// GetAllItems), como una sola colección viva.
    /// </summary>
    public sealed class ChapterChildrenConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var all = new System.Windows.Data.CompositeCollection();
            foreach (var v in values)
                if (v is System.Collections.IEnumerable e) all.Add(new CollectionContainer { Collection = e });
            return all;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
