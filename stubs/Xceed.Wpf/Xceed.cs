// Stand-in for the Xceed WPF data grid and busy indicator (not served here): plain WPF controls
// with only the members that ObriLor's window uses, mapped to Xceed's two XAML namespaces.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/datagrid", "Xceed.Wpf.DataGrid")]
[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.DataGrid
{
	public enum AutoFilterMode { None, And, Or }
	public enum DistinctValuesConstraint { All, Filtered }

	public struct ColumnWidth
	{
		public ColumnWidth(double value) { Value = value; }
		public double Value { get; }
	}

	public class Column
	{
		public string FieldName { get; set; }
		public object Title { get; set; }
		public DataTemplate CellContentTemplate { get; set; }
		public bool IsMainColumn { get; set; }
		public ColumnWidth Width { get; set; }
		public double GetFittedWidth() { return Width.Value; }
	}

	public class Cell : ContentControl
	{
		public double GetFittedWidth() { return DesiredSize.Width; }
	}

	public class Row : ListBoxItem
	{
		readonly Dictionary<string, Cell> cells = new Dictionary<string, Cell>();
		public IDictionary<string, Cell> Cells { get { return cells; } }
	}

	public class DataRow : Row
	{
	}

	public class DataGridControl : ListBox
	{
		public ObservableCollection<Column> Columns { get; } = new ObservableCollection<Column>();
		public bool ReadOnly { get; set; }

		public DependencyObject GetContainerFromItem(object item) {
			return ItemContainerGenerator.ContainerFromItem(item);
		}

		protected override DependencyObject GetContainerForItemOverride() {
			return new DataRow();
		}

		protected override bool IsItemItsOwnContainerOverride(object item) {
			return item is DataRow;
		}

		protected override void PrepareContainerForItemOverride(DependencyObject element, object item) {
			base.PrepareContainerForItemOverride(element, item);
			var row = (Row)element;
			var panel = new StackPanel { Orientation = Orientation.Horizontal };
			foreach (var column in Columns) {
				var cell = new Cell { Content = item, ContentTemplate = column.CellContentTemplate };
				row.Cells[column.FieldName] = cell;
				panel.Children.Add(cell);
			}
			row.Content = panel;
		}
	}

	public class DataGridItemProperty
	{
		public DataGridItemProperty(string name, System.Type dataType) { Name = name; DataType = dataType; }
		public string Name { get; }
		public System.Type DataType { get; }
		public IComparer SortComparer { get; set; }
	}

	public class DataGridCollectionViewSource : CollectionViewSource
	{
		public AutoFilterMode AutoFilterMode { get; set; }
		public DistinctValuesConstraint DistinctValuesConstraint { get; set; }
		public bool AutoCreateItemProperties { get; set; }
		public ObservableCollection<DataGridItemProperty> ItemProperties { get; } = new ObservableCollection<DataGridItemProperty>();
	}
}

namespace Xceed.Wpf.Toolkit
{
	public class BusyIndicator : ContentControl
	{
		public object BusyContent { get; set; }
		public bool IsBusy {
			get { return !IsEnabled; }
			set { IsEnabled = !value; }
		}
	}
}
