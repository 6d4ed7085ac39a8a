using System;
using System.Collections.Concurrent;

namespace BradaTro.ExtendedTypes
{
    /// <summary>
    /// Reading by index, IndexOf and removal work on ToArray snapshots, so every call copies the whole
    /// collection and sees only the state at the moment of the copy.
    /// </summary>
    public class BlockingList<T> : BlockingCollection<T>
    {
        public BlockingList()
        { }

        public new void Insert(int index, T item)
        {
        }

        public T this[int index]
        {
            get
            {
                return this.ToArray()[index];
            }

            set
            {
                // Each item is taken once and put back at the end, the one at the index as the
                // value, so the order is kept.
                for (int i = 0, n = this.Count; i < n; i++)
                    if (this.TryTake(out T item))
                        this.Add(i == index ? value : item);
            }
        }

        public int IndexOf(T item)
        {
            // A new snapshot is taken on each step; if another thread changes Count meanwhile, the
            // index can run past the copy.
            for (int i = 0; i < this.Count; i++)
                if (this.ToArray()[i].Equals(item))
                    return i;
            // Returns -1 when no element equals the item; element Equals is used, so a null
            // element throws.
            return -1;
        }
       
        public new void RemoveAt(int index)
        {
            if (index >= this.ToArray().Length)
                return;

            // The target is found by value, so with duplicates the first equal item taken is
            // removed, which need not be the one at the index.
            T obj = this.ToArray()[index];

            // Items are taken one by one and put back at the end until the target appears; the
            // loop allows Count plus one tries, each waiting up to 50 ms.
            for (int t = Count; t >= 0; t-- ) 
            {
                T tmp_item;
                try
                {
                    if (this.TryTake(out tmp_item, 50))
                    {
                        if (tmp_item.Equals(obj))
                        {
                            break ;
                        }
                        else
                        {
                            // Putting items back changes their order, and Add throws once adding
                            // is complete; the empty catch swallows that.
                            this.Add(tmp_item);
                        }
                    }
                }
                catch { }


            }



                     
        }


        /// <summary>
        /// Removes at most one item equal to the given one; if none matches, every item has been
        /// cycled to the back and the order may differ.
        /// </summary>
        public void Remove(T item)
        {
            for (int t = Count; t >= 0; t--)
            {
                T tmp_item;
                try
                {
                    if (this.TryTake(out tmp_item, 50))
                    {
                        if (tmp_item.Equals(item))
                        {
                            return;
                        }
                        else
                        {
                            this.Add(tmp_item);
                        }
                    }
                }
                catch { }


            }
        }

        public int RemoveAll(Predicate<T> match)
        {          
            int removedItems = 0;
            // Matches are gathered from a snapshot first so the predicate never sees the rotation
            // done while removing.
            BlockingList<T> items_to_remove = new BlockingList<T>();
            // Рабртаем с копией


            // Выбираем элементы для удаления
            foreach (T item in this.ToArray())
            {
                if (match(item))
                {
                    items_to_remove.Add(item);
                }              
            }
            // Marks the temporary collection as complete before reading it; it is disposed once
            // removal ends.
            items_to_remove.CompleteAdding();
            // Удаляем элементы 
            foreach (T item in items_to_remove.ToArray())
            {
                for (int t = Count; t >= 0; t--)
                {
                    T tmp_item;
                    try
                    {
                        if (this.TryTake(out tmp_item, 50))
                        {
                            if (tmp_item.Equals(item))
                            {
                                // Counts only items actually found and taken, so the result can be
                                // less than the number of matches if another thread took them
                                // first.
                                removedItems++;
                                break;
                            }
                            else
                            {
                                this.Add(tmp_item);
                            }
                        }
                    }
                    catch { }
                }
            }
            items_to_remove.Dispose();

            return removedItems;
        }


        public new void  Clear()
        {
            // TryTake, not Take: another consumer may empty the list between the Count check and the take.
            while (Count > 0)
            {
                this.TryTake(out T item);
            }
        }
    
    }
}
