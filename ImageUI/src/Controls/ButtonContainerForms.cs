using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace ImageUI.Controls {
	/// <summary>
	/// A row of image buttons drawn over the picture box at its top right. A button acts when the
	/// mouse is pressed and released on it; the drawing context keeps presses on the row (and a
	/// margin round it) from the image.
	/// </summary>
	public class ButtonContainerForms {
		public const int ButtonSize = 40;
		public const int Spacing = 4;

		private readonly List<(Image image, Action action)> buttons;
		private Rectangle clientRectangle;
		private int pressedIndex = -1;

		public ButtonContainerForms(params (Image image, Action action)[] buttons) {
			this.buttons = buttons.ToList();
		}

		/// <summary>
		/// Where the buttons are drawn; set before each Draw.
		/// </summary>
		public static Graphics Graphics { get; set; }

		public Rectangle GetBoundary(Rectangle clientRectangle) {
			this.clientRectangle = clientRectangle;
			int width = buttons.Count * (ButtonSize + Spacing);
			return new Rectangle(clientRectangle.Right - width, clientRectangle.Top + Spacing, width - Spacing, ButtonSize);
		}

		public void Draw(Rectangle clientRectangle) {
			for (int i = 0; i < buttons.Count; i++) {
				Rectangle button = GetButtonRectangle(clientRectangle, i);
				Graphics.DrawImage(buttons[i].image, button);
				Graphics.DrawRectangle(i == pressedIndex ? Pens.Blue : Pens.DimGray, button);
			}
		}

		/// <summary>
		/// True when the press is on a button, which is then held.
		/// </summary>
		public bool OnMouseDown(int x, int y) {
			pressedIndex = IndexAt(x, y);
			return pressedIndex >= 0;
		}

		/// <summary>
		/// True when the release is on a button; it acts if it is the one held.
		/// </summary>
		public bool OnMouseUp(int x, int y) {
			int index = IndexAt(x, y);
			if (index >= 0 && index == pressedIndex) {
				buttons[index].action();
			}
			pressedIndex = -1;
			return index >= 0;
		}

		private int IndexAt(int x, int y) =>
			Enumerable.Range(0, buttons.Count).Where(i => GetButtonRectangle(clientRectangle, i).Contains(x, y)).DefaultIfEmpty(-1).First();

		private Rectangle GetButtonRectangle(Rectangle clientRectangle, int index) {
			Rectangle boundary = GetBoundary(clientRectangle);
			return new Rectangle(boundary.Left + index * (ButtonSize + Spacing), boundary.Top, ButtonSize, ButtonSize);
		}
	}
}
