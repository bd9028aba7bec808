using System;
using System.Globalization;
using System.Windows.Data;

namespace Jalvaro.UI.Formatters
{
    /// <summary>
    /// データフォーマットクラス。バインドした際にデータを自動的にフォーマットする。
    /// </summary>
    [ValueConversion(typeof(DateTime), typeof(String))]
    public class DataTimeFormatter : IValueConverter
    {
        /// <summary>
        /// 値の変換
        /// </summary>
        /// <param name="value">The value produced by the binding source.</param>
        /// <param name="targetType">The type of the binding target property.</param>
        /// <param name="parameter">変換形式を示すパラメータ</param>
        /// <param name="culture">Culture informatmion</param>
        /// <returns>変換後の値</returns>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var strFormat = parameter as string;
            // Formatting applies only when parameter is a non-empty string and value is a
            // DateTime. For example, "HH:mm" turns 9:05 into "09:05".
            if (!string.IsNullOrEmpty(strFormat) && (value is DateTime))
            {
                var dateValue = (DateTime)value;
                // Uses the thread's current culture and ignores the culture argument passed in by
                // the binding.
                return dateValue.ToString(strFormat, CultureInfo.CurrentCulture);
            }

            // Anything else falls back to ToString, and null stays null.
            return value == null ? null : value.ToString();
        }

        /// <summary>
        /// 値の逆変換
        /// </summary>
        /// <param name="value">データソース</param>
        /// <param name="targetType">対象タイプ</param>
        /// <param name="parameter">パラメータ</param>
        /// <param name="culture">カルチャ情報</param>
        /// <returns>なし</returns>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Conversion is one-way, and any value pushed back from the target yields null.
            return null;
        }
    }
}
