namespace ElteLix.ManagedPrintServices.Client.Agent.Discovery {

	using System.Collections;
	using System.Collections.Generic;
	using System.Linq;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Data;

	public enum SortOrder {
		Ascending,
		Descending,
	}

	/// <summary>
	/// A comparer of list items by several columns. SortColumns holds the order of each column;
	/// GetSortColumnList gives the columns, the last clicked first.
	/// </summary>
	public abstract class ListViewCustomComparer : IComparer {
		private readonly List<string> columnList = new List<string>();

		public Dictionary<string, SortOrder> SortColumns { get; } = new Dictionary<string, SortOrder>();

		public IEnumerable<string> GetSortColumnList() {
			return this.columnList.ToList();
		}

		/// <summary>
		/// A column clicked again while first flips its order; any other column moves to the front,
		/// ascending.
		/// </summary>
		public void AddSortColumn(string column) {
			if (this.columnList.FirstOrDefault() == column) {
				this.SortColumns[column] = this.SortColumns[column] == SortOrder.Ascending ? SortOrder.Descending : SortOrder.Ascending;
				return;
			}

			this.columnList.Remove(column);
			this.columnList.Insert(0, column);
			this.SortColumns[column] = SortOrder.Ascending;
		}

		public abstract int Compare(object x, object y);
	}

	/// <summary>
	/// Attached properties that sort a ListView with a GridView by a custom comparer when a column
	/// header is clicked. The column's SortBindingMember path names the sort column.
	/// </summary>
	public static class ListViewSorter {
		public static readonly DependencyProperty CustomSorterProperty = DependencyProperty.RegisterAttached(
			"CustomSorter", typeof(ListViewCustomComparer), typeof(ListViewSorter), new PropertyMetadata(null, OnCustomSorterChanged));

		public static readonly DependencyProperty SortBindingMemberProperty = DependencyProperty.RegisterAttached(
			"SortBindingMember", typeof(BindingBase), typeof(ListViewSorter), new PropertyMetadata(null));

		public static ListViewCustomComparer GetCustomSorter(DependencyObject obj) {
			return (ListViewCustomComparer)obj.GetValue(CustomSorterProperty);
		}

		public static void SetCustomSorter(DependencyObject obj, ListViewCustomComparer value) {
			obj.SetValue(CustomSorterProperty, value);
		}

		public static BindingBase GetSortBindingMember(DependencyObject obj) {
			return (BindingBase)obj.GetValue(SortBindingMemberProperty);
		}

		public static void SetSortBindingMember(DependencyObject obj, BindingBase value) {
			obj.SetValue(SortBindingMemberProperty, value);
		}

		private static void OnCustomSorterChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
			var listView = d as ListView;
			if (listView == null) {
				return;
			}

			listView.RemoveHandler(GridViewColumnHeader.ClickEvent, new RoutedEventHandler(OnColumnHeaderClick));
			if (e.NewValue != null) {
				listView.AddHandler(GridViewColumnHeader.ClickEvent, new RoutedEventHandler(OnColumnHeaderClick));
			}
		}

		private static void OnColumnHeaderClick(object sender, RoutedEventArgs e) {
			var listView = (ListView)sender;
			var header = e.OriginalSource as GridViewColumnHeader;
			var binding = header?.Column == null ? null : GetSortBindingMember(header.Column) as Binding;
			var sorter = GetCustomSorter(listView);
			if (binding?.Path == null || sorter == null) {
				return;
			}

			sorter.AddSortColumn(binding.Path.Path);
			Sort(listView.Items, sorter);
		}

		/// <summary>Sorts the items' view with the comparer (views that are not list views are left as they are).</summary>
		public static void Sort(ItemCollection items, ListViewCustomComparer sorter) {
			var view = CollectionViewSource.GetDefaultView(items.SourceCollection ?? items) as ListCollectionView;
			if (view != null) {
				view.CustomSort = sorter;
			}
		}
	}
}
