using System.Collections.Generic;
using System.Drawing;

namespace dalreNor.Controls.fenlerenView {
    /// <summary>
    /// Базовый класс элемента отображения. адрес начала и значения
    /// </summary>
    public class fenlerenViewItem {


        /// <summary>
        /// Объект, сопоставленный с элементом
        /// </summary>
        public object Tag;

        /// <summary>
        /// Значение элемента
        /// </summary>
        private object _itemvalue;

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="text"></param>
        /// <param name="template"></param>
        public fenlerenViewItem(string text, int template) {
            // The value is kept as given. Text returns its ToString, which throws if the value is
            // null.
            _itemvalue = text;
            this.TemplateID = template;
        }

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="val"></param>
        /// <param name="template"></param>
        public fenlerenViewItem(object val, int template) {
            _itemvalue = val;
            this.TemplateID = template;
        }

        /// <summary>
        /// Шаблон для элемента
        /// </summary>
        public int TemplateID;

        public int ItemNo;

        /// <summary>
        /// Цвет фона
        /// </summary>
        public Color BackColor = Color.White;

        /// <summary>
        /// Цвет текста
        /// </summary>
        public Color ForeColor = Color.Black;

        /// <summary>
        /// Пересчитывает блоки для отображения одного элемента
        /// </summary>
        /// <param name="blocks"></param>
        /// <param name="templates"></param>
        /// <param name="fonts"></param>
        public void CalcItem(ref ImgsViewBlockCollection blocks,
                     ref fenlerenViewTemplateCollection templates,
                     ref fenlerenViewFontCollection fonts) {
            // Устанавливаем цвета для шаблона
            templates[TemplateID].SetColors(ForeColor, BackColor);
            // Расчет блоков для элемента
            templates[TemplateID].CalcModule(new object[] { _itemvalue },
                                             ref blocks, ref templates, ref fonts);
        }

        /// <summary>
        /// Отображаемый текст
        /// </summary>
        public string Text {
            get {
                return _itemvalue.ToString();
            }
            set {
                _itemvalue = value;
            }
        }

        /// <summary>
        /// Значение элемента
        /// </summary>
        public object Value {
            get {
                return _itemvalue;
            }
            set {
                _itemvalue = value;
            }
        }
    }

    /// <summary>
    /// Коллекция элементов отображения
    /// </summary>
    public class fenlerenViewItemCollection : ImgsViewItemCollection {

        /// <summary>
        /// Items are keyed by integer index in a hashtable; Add uses Count as the next key, so keys
        /// stay 0..Count-1 only while no key beyond that range is set through the indexer.
        /// </summary>
        private System.Collections.Hashtable _elems;

        /// <summary>
        /// Конструктор
        /// </summary>
        public fenlerenViewItemCollection() {
            _elems = new System.Collections.Hashtable();
        }

        /// <summary>
        /// Очищает блоков
        /// </summary>
        public void Clear() {
            _elems.Clear();
        }

        /// <summary>
        /// Индексатор элементов в коллекции
        /// </summary>
        public fenlerenViewItem this[int key] {
            get {
                return (fenlerenViewItem)_elems[key];
            }
            set {
                // Setting an index replaces any item stored there rather than throwing on a
                // duplicate key.
                _elems.Remove(key);
                _elems.Add(key, value);
            }
        }

        /// <summary>
        /// Добавляет блок в коллекцию
        /// </summary>
        /// <param name="item"></param>
        /// <returns>Индекс добавленного блока</returns>
        public int Add(fenlerenViewItem item) {
            int subind = _elems.Count;
            _elems.Add(subind, item);
            return subind;
        }

        /// <summary>
        /// Количество элементов в коллекции
        /// </summary>
        public int Count {
            get {
                return _elems.Count;
            }
        }

        /// <summary>
        /// Пересчитывает элементы коллекции
        /// </summary>
        /// <param name="blocks"></param>
        public virtual void RecalcItems(ref ImgsViewBlockCollection blocks,
            ref fenlerenViewTemplateCollection templates, ref fenlerenViewFontCollection fonts) {

            // Для строк таблицы
            for (int i = 0; i < Count; i++) {

                // вычислим элемент
                this[i].CalcItem(ref blocks, ref templates, ref fonts);
            }
        }
    }
}
