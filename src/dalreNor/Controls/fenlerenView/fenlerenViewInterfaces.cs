/*
 * Contracts for the blocks, templates and items of the custom view: a template turns an array of
 * values into laid-out blocks, using shared template and font collections, and the item collection
 * recalculates its items against the same shared collections.
 */
using System.Drawing;

namespace dalreNor.Controls.fenlerenView
{
	// основной блок представления
    public interface ImgsViewBlockCollection
    {
	    void Clear();
	    fenlerenViewBlock this[int index] {get; set;}
	    int Add(fenlerenViewBlock block);
	    int Count {get;}
	    int Height { get; set; }
    }

	// основной шаблон представления для сообщений
	public interface ImgsViewTemplate
	{
		/// <summary>
		/// The block, template and font collections are passed by ref, so an implementation may
		/// replace the caller's references as well as fill them, and it returns a block collection
		/// for the supplied values.
		/// </summary>
		ImgsViewBlockCollection CalcModule(object[] values,ref ImgsViewBlockCollection coll,ref fenlerenViewTemplateCollection templ,ref fenlerenViewFontCollection fonts);
		int GetWidth();
		void SetWidth(int value);
		void SetColors(Color ForeColor, Color BackColor);
		Font DefaultFont {get; set;}
		Color BackColor { get; set; }
		Color ForeColor { get; set; }
	}

	// основная "элемент", формируемый из элементов структуры (template + data)
	public interface ImgsViewItemCollection
	{
		void Clear();
		fenlerenViewItem this[int index] {get; set;}
		int Add(fenlerenViewItem item);
		int Count {get;}
		/// <summary>
		/// Takes the same shared collections by ref as CalcModule, so recalculation of the items
		/// works from the blocks, templates and fonts the caller currently holds.
		/// </summary>
		void RecalcItems(ref ImgsViewBlockCollection blocks,ref fenlerenViewTemplateCollection templates,ref fenlerenViewFontCollection fonts);
	}
}
