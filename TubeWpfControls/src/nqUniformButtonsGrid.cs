/*
 * UniformGrid that keeps exactly Rows × Columns ToggleButton children and reports each click
 * through ButtonXYClick with the button's row and column. PopulateButtons adds or trims buttons at
 * the end of the list and runs at construction, on load, whenever Rows or Columns changes and
 * before every arrange pass; SetupEvent then retags every button with its coordinates.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace TubeWpfControls
{
	public class nqUniformButtonsGrid:UniformGrid
	{
		/// <summary>
		/// A plain delegate field, not an event, so assigning it replaces any earlier handler;
		/// clicks are ignored while it is null.
		/// </summary>
		public ButtonXYClickDelegate ButtonXYClick;
		
		public nqUniformButtonsGrid()
		{
			PopulateButtons();
			Loaded += OnLoaded;
			Unloaded += OnUnloaded;
		}

		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			// Removing the change handlers first keeps a repeated Loaded from registering them
			// twice.
			OnUnloaded(sender, e);
			DependencyPropertyDescriptor.FromProperty(RowsProperty, typeof (nqUniformButtonsGrid)).AddValueChanged(this, RowsChanged);
			DependencyPropertyDescriptor.FromProperty(ColumnsProperty, typeof(nqUniformButtonsGrid)).AddValueChanged(this, ColumnsChanged);
			PopulateButtons();
		}

		private void OnUnloaded(object sender, RoutedEventArgs e)
		{
			DependencyPropertyDescriptor.FromProperty(RowsProperty, typeof (nqUniformButtonsGrid)).RemoveValueChanged(this, RowsChanged);
			DependencyPropertyDescriptor.FromProperty(ColumnsProperty, typeof(nqUniformButtonsGrid)).RemoveValueChanged(this, ColumnsChanged);
		}

		private void RowsChanged(object sender, EventArgs e)
		{
			PopulateButtons();
		}
		private void ColumnsChanged(object sender, EventArgs e)
		{
			PopulateButtons();
		}
		protected override Size ArrangeOverride(Size arrangeSize)
		{
			PopulateButtons();
			return base.ArrangeOverride(arrangeSize);
		}

		private void PopulateButtons()
		{
			int childrenCount = Children.Count;
			int buttonsCount = Rows*Columns;
			if (childrenCount > buttonsCount)
				RemoveButtons(childrenCount-buttonsCount);
			else if (childrenCount < buttonsCount)
				AddButtons(buttonsCount-childrenCount);
		}

		private void RemoveButtons(int count)
		{
			int childrenCount = Children.Count;
			// Removes from the end, so earlier buttons keep their index and hence their
			// coordinates.
			Children.RemoveRange(childrenCount - count, count);
			SetupEvent();
		}
		private void AddButtons(int count)
		{
			for (int i = 0; i < count; i++)
				Children.Add(new ToggleButton());
			SetupEvent();
		}
		private void SetupEvent()
		{
			for (int R = 0; R < Rows; R++)
				for (int C = 0; C < Columns; C++)
				{
					// Children are laid out row by row: with 3 columns, row 1, column 2 is child
					// 5.
					int index = R * Columns + C;
					ToggleButton tb = (ToggleButton)Children[index];
					// Unsubscribing before subscribing leaves one Click handler per button however
					// often SetupEvent runs.
					tb.Click -= Tb_Click;
					tb.Click -= Tb_Click;
					tb.Click += Tb_Click;
					tb.Tag = new XY(R, C);
				}
		}
		private void Tb_Click(object sender, RoutedEventArgs e)
		{
			if (ButtonXYClick != null)
			{
				XY coords = (XY)(((ToggleButton)sender).Tag);
				ButtonXYClick(coords.X, coords.Y);
			}
		}
		protected internal class XY
		{
			protected internal XY(int x, int y) 
			{
				X = x;
				Y = y;
			}
			protected internal int X;
			protected internal int Y;
		}
	}
}
