/*
 * Defines a list-view column that adds four dependency properties to GridViewColumn, all
 * registered once in the static constructor. BindingPath is the only one with a change callback:
 * each new value rebuilds CellTemplate as a Label whose Content is bound to that path on the row
 * item. SortPropertyName, IsDefaultSortColumn and ColumnType are only stored by this class. The
 * three-argument constructor takes a different route, setting DisplayMemberBinding with a
 * converter instead of building a template; in WPF a set DisplayMemberBinding takes precedence
 * over CellTemplate.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Jalvaro.UI.Utilities;

namespace Jalvaro.UI.Controls
{
    /// <summary>
    /// リストビューの列
    /// </summary>
    public class ListViewColumn : GridViewColumn
    {
        /// <summary>
        /// BindingPathの依存プロパティ
        /// </summary>
        public static readonly DependencyProperty BindingPathProperty;

        /// <summary>
        /// 列ヘッダのクリック時にソートする際の、実際の並び替えに使用するプロパティ名を表す依存プロパティ
        /// すなわち、Viewに指定したSourceCollution(あるいはItemSource)プロパティの型の持つ、
        /// ソートの基準となるプロパティ名に該当する。
        /// なお、この依存プロパティを指定しない場合は、BindingPathの値がそのまま使用される。
        /// </summary>
        public static readonly DependencyProperty SortPropertyNameProperty;

        /// <summary>
        /// この列がデフォルトのソート基準であることを表す依存プロパティ
        /// </summary>
        public static readonly DependencyProperty IsDefaultSortColumnProperty;

        /// <summary>
        /// セルの型の依存プロパティ
        /// </summary>
        public static readonly DependencyProperty ColumnTypeProperty;

        /// <summary>
        /// セルに表示する値を取得するプロパティのパス
        /// </summary>
        public string BindingPath
        {
            // If BindingPath was never set, this returns the registered default, string.Empty,
            // rather than null.
            get { return (string)GetValue(BindingPathProperty); }
            set { this.SetValue(BindingPathProperty, value); }
        }

        /// <summary>
        /// ソートに使用するプロパティ名
        /// </summary>
        public string SortPropertyName
        {
            // If unset, this returns the registered default of an empty string; nothing in this
            // class substitutes BindingPath for it.
            get { return (string)GetValue(SortPropertyNameProperty); }
            set { this.SetValue(SortPropertyNameProperty, value); }
        }

        /// <summary>
        /// デフォルトのソート列かどうか
        /// </summary>
        public bool IsDefaultSortColumn
        {
            // The cast unboxes the stored value, which defaults to false as registered in the
            // static constructor.
            get { return (bool)GetValue(IsDefaultSortColumnProperty); }
            set { this.SetValue(IsDefaultSortColumnProperty, value); }
        }

        /// <summary>
        /// セルの型
        /// </summary>
        public string ColumnType
        {
            // If unset, this returns the default typeof(object).Name, which is "Object".
            get { return (string)GetValue(ColumnTypeProperty); }
            set { this.SetValue(ColumnTypeProperty, value); }
        }

        /// <summary>
        /// スタティックコンストラクタ
        /// </summary>
        static ListViewColumn()
        {
            // SortPropertyName の依存関係プロパティを DependencyProperty へ登録します。
            SortPropertyNameProperty = DependencyProperty.Register("SortPropertyName",
                                                            typeof(string),
                                                            typeof(ListViewColumn),
                                                            new UIPropertyMetadata(""));

            // IsDefaultSortColumn の依存関係プロパティを DependencyProperty へ登録します。
            IsDefaultSortColumnProperty = DependencyProperty.Register("IsDefaultSortColumn",
                                                            typeof(bool),
                                                            typeof(ListViewColumn),
                                                            new UIPropertyMetadata(false));

            // ColumnType の依存関係プロパティを DependencyProperty へ登録します。
            ColumnTypeProperty = DependencyProperty.Register("ColumnType",
                                                            typeof(string),
                                                            typeof(ListViewColumn),
                                                            new UIPropertyMetadata(typeof(object).Name));

            // BindingPath の添付プロパティを DependencyProperty へ登録します。
            BindingPathProperty = DependencyProperty.RegisterAttached(
                                                        "BindingPath",
                                                        typeof(string),
                                                        typeof(ListViewColumn),
                                                        new FrameworkPropertyMetadata(
                                                            string.Empty,
                                                            // 値の変更時にセルテンプレートを再設定する
                                                            delegate(DependencyObject sender, DependencyPropertyChangedEventArgs e)
                                                            {
                                                                // The callback runs on whatever object BindingPath
                                                                // is set on, so column is non-null only when that
                                                                // object is a ListViewColumn.
                                                                var column = sender as ListViewColumn;

                                                                // Each change builds a fresh factory, so the
                                                                // template always reflects only the latest path.
                                                                var cellTpl = new FrameworkElementFactory(typeof(Label));

                                                                // The new path is resolved against each row's data
                                                                // item; for example, BindingPath="Message" shows
                                                                // item.Message in the Label.
                                                                var binding = new System.Windows.Data.Binding(e.NewValue.ToString());
                                                                // The negative horizontal margin of 5 on each side,
                                                                // with the negative padding below, pulls the Label
                                                                // outward so its content sits closer to the cell
                                                                // edges.
                                                                cellTpl.SetValue(FrameworkElement.MarginProperty, new Thickness(-5, 0, -5, 0));
                                                                cellTpl.SetValue(Control.PaddingProperty, new Thickness(-2, 0, -2, 0));
                                                                // Each cell Label draws a 1-unit border on all four
                                                                // sides.
                                                                cellTpl.SetValue(Control.BorderThicknessProperty, new Thickness(1));
                                                                // Content, not Text, is bound because the cell
                                                                // element is a Label, which is a ContentControl.
                                                                cellTpl.SetBinding(ContentControl.ContentProperty, binding);

                                                                // Assigning a new DataTemplate replaces whatever
                                                                // CellTemplate the column had, including one set
                                                                // earlier in XAML.
                                                                column.CellTemplate = new DataTemplate { VisualTree = cellTpl };
                                                            }
                                                            ));
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ListViewColumn()
        {

        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="path">ソースの値を取得するプロパティ名</param>
        /// <param name="converter">表示情報を変換するコンバータ</param>
        /// <param name="converterParameter">変換に渡すパラメータ</param>
        public ListViewColumn(string path, IValueConverter converter, Object converterParameter)
            : this()
        {
            // Here the column displays through DisplayMemberBinding, not through the Label
            // template that BindingPath builds.
            var displayBinding = new System.Windows.Data.Binding(path);
            // The converter and its parameter travel with the binding; for example, a DateTime
            // formatter with parameter "yyyy/MM/dd" turns each row value into a date string.
            displayBinding.Converter = converter;
            displayBinding.ConverterParameter = converterParameter;
            DisplayMemberBinding = displayBinding;
        }
    }
}
