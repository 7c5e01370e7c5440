/*
 * Stores templates under integer ids in a Hashtable. Add hands out ids 0, 1, 2 in order, and the
 * getter returns null for an unknown id.
 */
using System.Collections.Generic;
using System.Collections;

namespace dalreNor.Controls.fenlerenView
{
    public class fenlerenViewTemplateCollection
    {
        private Hashtable _elems;

        public fenlerenViewTemplateCollection()
        {
            _elems = new Hashtable();
        }

        public ImgsViewTemplate this[int key]
        {
            get { return (ImgsViewTemplate)_elems[key]; }
            set { _elems.Remove(key);_elems.Add(key, value); }
        }

        /// <summary>
        /// Dodaje element do kolekcji i zwraca index
        /// </summary>
        public int Add(ImgsViewTemplate template)
        {
            // The new id is the current count, so it collides if the indexer set a key of Count or
            // more: after this[1] = t on an empty collection, Add picks 1 and throws.
            int id = _elems.Count;
            _elems.Add(id, template);
            return id;
        }

        /// <summary>
        /// Zwraca ilosc kontrolek
        /// </summary>
        public int Count
        {
            get { return _elems.Count; }
        }
    }
}
