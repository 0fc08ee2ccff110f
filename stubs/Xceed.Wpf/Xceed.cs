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
using System.Windows.Input;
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
		/// <summary>
		/// Xceed's GetFittedWidth measures the column's content; this one just returns the declared
		/// Width.
		/// </summary>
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

		// A click anywhere in the row, on a button of a cell too, selects the row first.
		protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e) {
			IsSelected = true;
			base.OnPreviewMouseLeftButtonDown(e);
		}
	}

	public class DataRow : Row
	{
	}

	public class DataGridControl : ListBox
	{
		readonly List<Column> createdColumns = new List<Column>();
		public ObservableCollection<Column> Columns { get; } = new ObservableCollection<Column>();
		public bool ReadOnly { get; set; }

		// Besides the declared columns, a column for each property of the items, as the Xceed grid creates by default.
		protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue) {
			foreach (var column in createdColumns)
				Columns.Remove(column);
			createdColumns.Clear();
			var source = newValue is ICollectionView ? ((ICollectionView)newValue).SourceCollection : newValue;
			var itemType = source == null ? null : source.GetType().GetInterfaces()
				.Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))
				.Select(i => i.GetGenericArguments()[0]).FirstOrDefault();
			if (itemType != null) {
				foreach (var property in itemType.GetProperties().Where(p => p.GetIndexParameters().Length == 0)) {
					if (Columns.Any(c => c.FieldName == property.Name))
						continue;
					var column = new Column { FieldName = property.Name, Title = property.Name };
					createdColumns.Add(column);
					Columns.Add(column);
				}
			}
			base.OnItemsSourceChanged(oldValue, newValue);
		}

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
			row.Cells.Clear();
			foreach (var column in Columns) {
				// A declared cell template gets the row's item; other cells show the column's property.
				var cell = new Cell { Content = item, ContentTemplate = column.CellContentTemplate };
				if (column.CellContentTemplate == null)
					cell.SetBinding(ContentControl.ContentProperty, new Binding(column.FieldName) { Source = item, Mode = BindingMode.OneWay });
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
		/// <summary>
		/// These settings are kept, but nothing reads them, so there is no automatic filtering and
		/// no item properties are created, unlike Xceed's view source.
		/// </summary>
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
			// Xceed's BusyIndicator shows BusyContent over its content while IsBusy is set, and
			// IsBusy is a bindable dependency property there; here IsBusy is a plain property that
			// only disables the content, and BusyContent is never shown.
			get { return !IsEnabled; }
			set { IsEnabled = !value; }
		}
	}
}
