/*
 * Lays out the visible nodes of a tree-shaped block collection with one template, calling its
 * CalcModule once per row. RecalcItems picks the one-column or two-column pass from ColumnCount.
 * Both passes take the nodes from the fenlerenViewNodeCollection that blocks must be, walk them in
 * list order, and end by setting its cache_bad. In two-column mode a plain node shares its row
 * with the next visible plain node at the same or a deeper level. Groups always get a row of their
 * own, and with HideEmptyGroup their blocks are cleared instead when no child is visible.
 */
using System;

namespace dalreNor.Controls.fenlerenView {
    /// <summary>
    /// коллекция узлов для отображения
    /// </summary>
    public class fenlerenViewItemNodesCollection : fenlerenViewItemCollection {

        /// <summary>
        /// Шаблон для элемента
        /// </summary>
        public int TemplateID;

        /// <summary>
        /// Отступ для контентных блоков от вышестоящих
        /// </summary>
        public int NodeFirstSpace = 16;

        /// <summary>
        /// Скрывать пустые группы элементов
        /// </summary>
        public bool HideEmptyGroup = true;

        /// <summary>
        /// Selects the layout pass in RecalcItems: 2 can put two nodes in one row, 1 gives each
        /// node its own row.
        /// </summary>
        public int ColumnCount = 2;

        /// <summary>
        /// Конструктор
        /// </summary>
        public fenlerenViewItemNodesCollection()
            : base() {
        }

        /// <summary>
        /// Пересчитывает элементы коллекции
        /// </summary>
        /// <param name="blocks"></param>
        public override void RecalcItems(ref ImgsViewBlockCollection blocks,
            ref fenlerenViewTemplateCollection templates, ref fenlerenViewFontCollection fonts) {
            // Only 1 and 2 are handled; any other ColumnCount leaves every node's blocks unchanged
            // and does not set cache_bad.
            switch (ColumnCount) {
                case 2:
                    RecalcItems_2(ref blocks, ref templates, ref fonts);
                    break;
                case 1:
                    RecalcItems_1(ref blocks, ref templates, ref fonts);
                    break;
            }
        }

        /// <summary>
        /// Пересчитывает элементы коллекции
        /// </summary>
        /// <param name="blocks"></param>
        public void RecalcItems_1(ref ImgsViewBlockCollection blocks,
            ref fenlerenViewTemplateCollection templates, ref fenlerenViewFontCollection fonts) {


            // The block collection must be an fenlerenViewNodeCollection; the cast throws for any other
            // kind.
            fenlerenViewTreeNodesCollection items = ((fenlerenViewNodeCollection)blocks).Values;

            int i = 0;
            while (i < items.Count) {
                fenlerenViewTreeNode node = items[i];
                // A hidden node gets no call at all, so its blocks keep whatever the last layout
                // gave them.
                if (!node.Visible) {
                    i++;
                    continue;
                }
                if (!node.IsGroup ) {
                    if (node.Level == 0) {
                        // fenlerenViewTemplateColumn.CalcModule reads a leading int as the width
                        // of an empty first column, so top-level nodes sit 2 pixels in and deeper
                        // ones NodeFirstSpace (16 by default) pixels in.
                        templates[TemplateID].CalcModule(
                                     new object[] { 2, node  },
                                     ref blocks, ref templates, ref fonts);
                    } else {
                        templates[TemplateID].CalcModule(
                                     new object[] { NodeFirstSpace, node   },
                                     ref blocks, ref templates, ref fonts);
                    }
                } else {
                    // With HideEmptyGroup an empty group is not laid out and its blocks are
                    // cleared, so it takes no space; with it off, a group is drawn even with no
                    // visible child.
                    if (HideEmptyGroup) {
                        if (node.VisibleChildCount > 0) {
                            templates[TemplateID].CalcModule(
                                         new object[] { node },
                                         ref blocks, ref templates, ref fonts);
                        } else {
                            node.blocks.Clear();
                        }
                    } else {
                        templates[TemplateID].CalcModule(
                                     new object[] { node },
                                     ref blocks, ref templates, ref fonts);
                    }
                }
                i++;
            }
            ((fenlerenViewNodeCollection)blocks).cache_bad = true;
        }

        /// <summary>
        /// Walks the nodes like RecalcItems_1, but a plain node can pull the next visible node into
        /// its row as a second column.
        /// </summary>
        public void RecalcItems_2(ref ImgsViewBlockCollection blocks,
            ref fenlerenViewTemplateCollection templates, ref fenlerenViewFontCollection fonts) {


            fenlerenViewTreeNodesCollection items = ((fenlerenViewNodeCollection)blocks).Values;

            int i = 0;
            while (i < items.Count) {
                fenlerenViewTreeNode node = items[i];
                if (!node.Visible) {
                    i++;
                    continue;
                }
                if (!node.IsGroup ) {
                    fenlerenViewTreeNode info_node = null;
                    // Finds the next visible node after a contact. If none is visible, info_node
                    // is still the last node checked, and the contact gets a row of its own.
                    int ic = i + 1;
                    // Hidden nodes in between are stepped over, and ic ends one past info_node.
                    // Example: with A at i=0, hidden B at 1 and C at 2, info_node is C and ic is
                    // 3.
                    while (ic < items.Count) {
                        info_node = items[ic];
                        ic++;
                        if (info_node.Visible) break;
                    }
                    // The partner must be a visible plain node no shallower than node, so a node
                    // is never paired with a group or with a node of an outer level.
                    if (null != info_node && info_node.Visible && !info_node.IsGroup && info_node.Level >= node.Level) {
                        if (node.Level == 0) {
                            templates[TemplateID].CalcModule(
                                         new object[] { 2, node, info_node },
                                         ref blocks, ref templates, ref fonts);
                        } else {
                            templates[TemplateID].CalcModule(
                                         new object[] { NodeFirstSpace, node, info_node },
                                         ref blocks, ref templates, ref fonts);
                        }
                        // Jumps past info_node and any hidden nodes before it, so the partner is
                        // not laid out again in a row of its own.
                        i = ic;
                        continue;
                    }
                }
                // Reached by groups and by plain nodes that found no partner.
                if (node.IsGroup) {
                    if (HideEmptyGroup) {
                        if (node.VisibleChildCount > 0) {
                            templates[TemplateID].CalcModule(
                                         new object[] { node },
                                         ref blocks, ref templates, ref fonts);
                        } else {
                            node.blocks.Clear();
                        }
                    } else {
                        templates[TemplateID].CalcModule(
                                     new object[] { node },
                                     ref blocks, ref templates, ref fonts);
                    }
                } else {
                  if (node.Level == 0) {
                        templates[TemplateID].CalcModule(
                                     new object[] { 2, node },
                                     ref blocks, ref templates, ref fonts);
                    } else {
                        templates[TemplateID].CalcModule(
                                     new object[] { NodeFirstSpace, node },
                                     ref blocks, ref templates, ref fonts);
                    }
                }
                i++;
            }
            ((fenlerenViewNodeCollection)blocks).cache_bad = true;
        }
    }
}
