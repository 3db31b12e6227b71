/*
 * A modal dialog that shows the store's note categories in an owner-drawn list, each with a colour
 * swatch, beside a column of action buttons. Add, Rename, Recolor and Remove each take their input
 * from a nested dialog and write the changed categories back through the store. Each then calls
 * Fill, which rebuilds the list from the store and reselects an entry by name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Remote.Notes;
using Remote.Ssh;

namespace Remote.App;

/// <summary>Lists the note categories with their colours and lets the user add, rename, recolour and remove them.</summary>
sealed class NoteCategoriesDialog : Form
{
	readonly NoteStore _store;
	readonly ListBox _list = new() { DrawMode = DrawMode.OwnerDrawFixed, IntegralHeight = false };

	public NoteCategoriesDialog(NoteStore store)
	{
		_store = store;
		Ui.BeginInit(this, "Note categories", 380, 320);
		_list.SetBounds(12, 12, 240, 296);
		_list.ItemHeight = Ui.Px(24);
		_list.DrawItem += (_, e) =>
		{
			// Index is -1 when an empty list is drawn, so nothing is painted then.
			if (e.Index < 0 || _list.Items[e.Index] is not NoteCategory c) return;
			e.DrawBackground();
			using var brush = new SolidBrush(NotesWindow.ColorOf(c.Color));
			// The swatch is square and inset 5 px top and bottom; at the 24 px item height it is
			// 14 px before scaling.
			int swatch = e.Bounds.Height - Ui.Px(10);
			e.Graphics.FillRectangle(brush, e.Bounds.X + Ui.Px(6), e.Bounds.Y + Ui.Px(5), swatch, swatch);
			TextRenderer.DrawText(e.Graphics, c.Name, _list.Font,
				new Point(e.Bounds.X + Ui.Px(12) + swatch, e.Bounds.Y + (e.Bounds.Height - _list.Font.Height) / 2),
				(e.State & DrawItemState.Selected) != 0 ? SystemColors.HighlightText : _list.ForeColor, TextFormatFlags.NoPrefix);
		};
		Controls.Add(_list);
		int y = 12;
		// The local function captures y and moves it down 34 px after each button, so the four
		// action buttons start at 12, 46, 80 and 114.
		Button Act(string text, Action act)
		{
			var button = Ui.NewButton(text, 264, y, 104, DialogResult.None);
			button.Click += (_, _) => act();
			Controls.Add(button);
			y += 34;
			return button;
		}
		Act("Add...", Add);
		Act("Rename...", Rename);
		Act("Color...", Recolor);
		Act("Remove", Remove);
		Button close = Ui.NewButton("Close", 264, 280, 104, DialogResult.OK);
		Controls.Add(close);
		// Close serves both Escape and Enter and returns OK.
		CancelButton = close;
		AcceptButton = close;
		Ui.EndInit(this);
		Fill();
	}

	NoteCategory? Chosen => _list.SelectedItem as NoteCategory;

	void Fill(string? select = null)
	{
		// An explicit name wins over the current selection, so Add and Rename land on the new
		// name; with no match the first item is selected, or none when the list is empty.
		string? keep = select ?? Chosen?.Name;
		_list.Items.Clear();
		_list.Items.AddRange(_store.Categories.ToArray());
		_list.SelectedItem = _list.Items.Cast<NoteCategory>().FirstOrDefault(c => c.Name == keep) ?? (_list.Items.Count > 0 ? _list.Items[0] : null);
	}

	string? Ask(string title, string value)
	{
		using var dialog = new AnswersDialog(title, "", [new SshPrompt("Name of the category:", true)]);
		dialog.Controls.OfType<TextBox>().First().Text = value;
		// Cancel or a blank answer gives null, and every caller then returns without changing
		// anything.
		return dialog.ShowDialog(this) == DialogResult.OK && dialog.Answers[0].Trim() is { Length: > 0 } text ? text : null;
	}

	void Add()
	{
		if (Ask("New category", "") is not { } name) return;
		_store.SaveCategories([.. _store.Categories, _store.CategoryOf(name)]);
		Fill(name);
	}

	void Rename()
	{
		if (Chosen is not { } category) return;
		if (Ask("Rename the category", category.Name) is not { } name) return;
		_store.RenameCategory(category.Name, name);
		Fill(name);
	}

	void Recolor()
	{
		if (Chosen is not { } category) return;
		using var pick = new ColorDialog { Color = NotesWindow.ColorOf(category.Color), FullOpen = true };
		if (pick.ShowDialog(this) != DialogResult.OK) return;
		// For example, R=255, G=128, B=0 is stored as "#FF8000".
		string hex = $"#{pick.Color.R:X2}{pick.Color.G:X2}{pick.Color.B:X2}";
		_store.SaveCategories(_store.Categories.Select(c => c.Name == category.Name ? c with { Color = hex } : c));
		Fill();
	}

	void Remove()
	{
		if (Chosen is not { } category) return;
		if (!Dialogs.Confirm(this, "Remove the category \"" + category.Name + "\"? Notes filed under it keep its name, and it comes back when one of them is saved.")) return;
		_store.SaveCategories(_store.Categories.Where(c => c.Name != category.Name));
		Fill();
	}
}
