using System.Xml.Linq;
using Mechanical.Collections.ReadOnlyList;
using Mechanical.Conditions;
using Mechanical.Core;

namespace Zennorio.Taxonomy
{
    /// <summary>
    /// Up to 10 most recently selected nodes.
    /// Meant to be serialized and deserialized in user's settings.
    /// </summary>
    public sealed class TaxonomyRecentList : Wrapper<FlatTaxonomyNode>
    {
        /// <summary>
        /// The fixed, maximum size of the node list.
        /// </summary>
        private const int MaxNodeCount = 10;

        /// <summary>
        /// Create empty with fixed size.
        /// </summary>
        public TaxonomyRecentList() : base(MaxNodeCount)
        {
        }

        /// <summary>
        /// Return the index of the Node with <paramref name="id"/> or -1.
        /// </summary>
        private int IndexOf(int id)
        {
            int result = -1;

            for (int i = 0; i < this.Items.Count; i++)
            {
                // Identity is the node ID alone, so two nodes with the same ID are treated as the
                // same entry.
                if (this.Items[i].ID == id)
                {
                    result = i;
                    // Stops at the first match; Add never inserts a second node with an existing
                    // ID, so there is at most one.
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Move a node to the front of the list. Remove old node and insert new node.
        /// </summary>
        private FlatTaxonomyNode MoveToFront(int index)
        {
            // The node is read before removal so the same instance goes back in at index 0 and the
            // list size stays unchanged.
            FlatTaxonomyNode node = Items[index];
            Items.RemoveAt(index);
            Items.Insert(0, node);
            return node;
        }

        /// <summary>
        /// Create new node and add to the front of the list. Remove last node.
        /// </summary>
        private FlatTaxonomyNode AddNewNode(FlatTaxonomyNode flatNode)
        {
            // remove old node
            if (this.Items.Count == MaxNodeCount)
            {
                // Dropping the last, oldest entry before inserting keeps the list at no more than
                // ten; a list already above ten would not shrink here.
                Items.RemoveAt(MaxNodeCount - 1);
            }

            // insert new node
            Items.Insert(0, flatNode);

            return flatNode;
        }

        /// <summary>
        /// Add the selected node to the list or move existing node to the top of the list.
        /// If necessary, remove oldest node.
        /// Return the node at the front of the list.
        /// </summary>
        public FlatTaxonomyNode Add(SlimTaxonomyNode slimNode, TaxonomyDatabase db)
        {
            // A node already present is only reordered, so no new FlatTaxonomyNode is built from
            // the database for it.
            int index = IndexOf(slimNode.ID);

            if (index != -1)
            {
                return MoveToFront(index);
            }
            else
            {
                // The flat node is built from the database only when the ID is not already in the
                // list.
                FlatTaxonomyNode flatNode = new FlatTaxonomyNode(slimNode, db);
                return AddNewNode(flatNode);
            }
        }

        /// <summary>
        /// Add the selected node to the list or move existing node to the top of the list.
        /// If necessary, remove oldest node.
        /// Return the node at the front of the list.
        /// </summary>
        public FlatTaxonomyNode Add(FlatTaxonomyNode flatNode)
        {
            Ensure.That(flatNode).NotNull();

            int index = IndexOf(flatNode.ID);

            if (index != -1)
            {
                return MoveToFront(index);
            }
            else
            {
                return AddNewNode(flatNode);
            }
        }

        /// <summary>
        /// Save the recent list to a new Xml Element with the supplied name.
        /// </summary>
        public XElement SaveToXElement(string name)
        {
            XElement el = new XElement(name);

            for (int t = 0; t < this.Count; t++)
            {
                FlatTaxonomyNode node = this[t];
                // Element names carry the position, e.g. Node0 for the newest, so the saved order
                // matches the list order.
                el.Add(node.SaveToXElement("Node" + SafeString.InvariantPrint(t)));
            }

            return el;
        }

        /// <summary>
        /// Load recent list from an XElement. Returns new object.
        /// </summary>
        public static TaxonomyRecentList LoadFrom(XElement element)
        {
            TaxonomyRecentList rec = new TaxonomyRecentList();

            // Child elements are appended in document order without deduplication or a size limit,
            // so the saved newest-first order comes back unchanged; their names are not checked.
            foreach (var sub in element.Elements())
            {
                FlatTaxonomyNode node = FlatTaxonomyNode.LoadFrom(sub);
                rec.Items.Add(node);
            }

            return rec;
        }
    }
}
