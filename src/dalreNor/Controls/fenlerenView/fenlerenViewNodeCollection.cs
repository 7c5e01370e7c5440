/*
 * Flattens the blocks of a tree's rows into one indexable list for drawing. Values holds the
 * fenlerenViewTreeNode rows, and the indexer and Count rebuild block_cache from them whenever
 * cache_bad is set. Node Add and Collapsed set that flag, so reads made after a tree change see
 * the new layout without an explicit refresh.
 */
namespace dalreNor.Controls.fenlerenView
{
    //Колекции Node
    public class fenlerenViewNodeCollection : ImgsViewBlockCollection
    {
        public fenlerenViewTree owner;//ссылка на сам fenlerenViewTree
        private fenlerenViewTreeNodesCollection _elems;//колекция Node
        private int _height;

        /// <summary>
        /// Blocks of the shown rows in row order; trusted only while cache_bad is false.
        /// </summary>
        private fenlerenViewBlockCollection block_cache = new fenlerenViewBlockCollection();
        public bool cache_bad = true;

        public fenlerenViewNodeCollection()
        {
            _elems = new fenlerenViewTreeNodesCollection();
            // The row list points back here so rows can reach cache_bad and, through owner, the
            // tree.
            _elems.parent = this;
        }
        public fenlerenViewTreeNodesCollection Values { get { return _elems; } set { _elems = value; } }

        public void Clear()
        {
            _height = 0;
        }

        public fenlerenViewBlock this[int index]
        {
            get
            {
                if (cache_bad) RefreshCache();
                return block_cache[index];
            }
            set
            { }
        }
        /// <summary>
        /// Rebuilds from scratch. Example: rows A (2 blocks), B (3 blocks, Disable) and C (1 block)
        /// give a cache of 3 blocks, A's two then C's, so this[2] is C's block.
        /// </summary>
        public void RefreshCache()
        {
            block_cache.Clear();
            int count = _elems.Count;
            for (int i = 0; i < count; i++)
            {
                if ((_elems[i].Visible ==true) && (_elems[i].Disable == false))
                {
                    for (int j = 0; j < _elems[i].blocks.Count; j++)
                    {
                        block_cache.Add(_elems[i].blocks[j]);
                    }
                }
            }
            cache_bad = false;
        }
        public fenlerenViewBlockCollection BlockCache{get{return block_cache;}}
        public int Add(fenlerenViewBlock block)
        {
            return -1;
        }

        public int Count
        {
            get
            {
                if (cache_bad)
                {
                    RefreshCache();
                }
                return block_cache.Count;
            }
        }
        //чтобы читать извне
        public int Height { get { return _height; } set { _height = value; } }

    }
}
