using System;
using System.Collections.Generic;
using FlexCel.Core;
using Support;

namespace XlsRecords
{
    /// <summary>
    /// One link in a chain of shapes that share a name; the chain's head is the dictionary value.
    /// </summary>
    internal class ShapeNameNode
    {
        public EscherReader Shape;
        public ShapeNameNode Next;
        public ShapeNameNode()
        {

        }
    }


    /// <summary>
    /// A dictionary that even if it has duplicate names, it can still find a drawing that has the same id as the requested.
    /// </summary>
    internal class ShapeIndex
    {
        private Dictionary<string, ShapeNameNode> byName;
        private Dictionary<long, EscherReader> byId;

        /// <summary>
        /// The drawings that have no id
        /// </summary>
        private List<EscherReader> withoutId;


        /// <summary>
        /// Creates a new instance of the dictionary
        /// </summary>
        public ShapeIndex()
        {
            // Names match ignoring case, so names differing only in case share one chain.
            byName = new Dictionary<string, ShapeNameNode>(StringComparer.InvariantCultureIgnoreCase);
            byId = new Dictionary<long, EscherReader>();
            withoutId = new List<EscherReader>();
        }

        /// <summary>
        /// Adds a drawing to the storage
        /// </summary>
        /// <param name="aDrawing">The drawing to add. Its id must be set properly. </param>
        internal void AddById(EscherReader aDrawing)
        {
            long i = aDrawing.ShapeId();

            // A negative id means none is assigned yet; FixNameAndIdDictionary moves the drawing
            // into byId later.
            if (i < 0)
            {
                withoutId.Add(aDrawing);
            }
            else
            {
                // A drawing with an id already present replaces the earlier entry.
                byId[i] = aDrawing;
            }
        }

        /// <summary>
        /// Rebuilds the name to drawing dictionary.
        /// </summary>
        /// <param name="aDrawing"></param>
        internal void AddByName(EscherReader aDrawing)
        {
            if (string.IsNullOrEmpty(aDrawing.ShapeName)) return;
            ShapeNameNode n = new ShapeNameNode();
            n.Shape = aDrawing;
            ShapeNameNode n2;
            if (byName.TryGetValue(aDrawing.ShapeName, out n2))
            {
                // The new node goes right after the head, so the head stays the first drawing
                // added under this name.
                n.Next = n2.Next;
                n2.Next = n;
            }
            else
            {
                n.Next = null;
                byName.Add(aDrawing.ShapeName, n);
            }

        }

        internal void RemoveById (long aDrawingId)
        {
            // Pending drawings are indexed first, so one added before its id was set can still be
            // removed.
            FixNameAndIdDictionary();

            byId.Remove(aDrawingId);
        }

        internal void RemoveByName(EscherReader aDrawing)
        {
            FixNameAndIdDictionary();

            if (aDrawing == null || string.IsNullOrEmpty(aDrawing.ShapeName))
                return;

            ShapeNameNode n;

            if (!byName.TryGetValue(aDrawing.ShapeName, out n))
                return; //if it's not inside the dictionary, just return

            ShapeNameNode next = n;
            ShapeNameNode last = null;

            while (next != null)
            {
                if (next.Shape == aDrawing)
                    break;

                last = next;
                next = next.Next;
            }

            if (next == null)
                return; //The drawing is not in the list

            if (last != null)
            {
                //if it's not the first item in the list, just link the two nodes, skipping the current one
                last.Next = next.Next;
            }
            else
            {
                //if it's the first item in the list, we must
                //remove it from the list and add again the old list without the first item
                ShapeNameNode secondDrawing = next.Next;
                // Once the head is removed, the second node becomes the head; if there is none,
                // the name is dropped entirely.
                byName.Remove(aDrawing.ShapeName);

                if (secondDrawing != null)
                {
                    byName.Add(aDrawing.ShapeName, secondDrawing);
                }
            }


        }

        /// <summary>
        /// Runs before every id lookup or removal. Every pending drawing must have an id by then,
        /// or an internal error is thrown.
        /// </summary>
        private void FixNameAndIdDictionary()
        {
            //this is not a common thing to happen
            foreach (EscherReader b in withoutId)
            {
                long i2 =b.ShapeId();
                if (i2 == -1) FlxMessages.ThrowException(FlxErr.ErrInternal);
                
                byId[i2] = b;
            }

            withoutId.Clear();
        }


        /// <summary>
        /// Returns the unique sheet drawing with the requested name.
        /// </summary>
        /// <param name="aDrawingName">Name of the drawing.</param>
        /// <returns>null if more than one drawing has the same name.</returns>
        internal string Find(string aDrawingName)
        {
            if (aDrawingName == null) return null;


            ShapeNameNode n;

            if (!byName.TryGetValue(aDrawingName, out n))
                return null; //if it's not inside the dictionary, just return null

            // A name shared by several drawings is treated as not found. The result keeps the
            // caller's casing.
            if (n.Next != null)
                return null; //more than one drawing has this id.

            return "@" + aDrawingName;
        }

        internal EscherReader GetByName(string aDrawingName)
        {
            ShapeNameNode n;

            // aDrawingName must not be null, because Dictionary.TryGetValue throws on a null key.
            if (!byName.TryGetValue(aDrawingName, out n))
                return null; //if it's not inside the dictionary, just return null

            if (n.Next != null)
                return null; //more than one drawing has this id.

            return n.Shape;
        }

        internal EscherReader GetById(string aId)
        {
            FixNameAndIdDictionary();

            long i;

            // An id string that does not parse as a long finds nothing.
            if (!RuntimeCompat.TryParseLong(aId, out i))
                return null;

            EscherReader b2;
            if (!byId.TryGetValue(i, out b2))
                return null;

            return b2;

        }

        internal EscherReader GetById(long aId)
        {
            FixNameAndIdDictionary();

            EscherReader b;
            if (!byId.TryGetValue(aId, out b))
                return null;

            return b;

        }
    }
}
