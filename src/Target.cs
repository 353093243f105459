using System.Linq;
using UnityEngine;

namespace Wispbone
{
    /// <summary>
    /// Something a wisp may fly to. Everything derives from this: a dungeon entrance is one
    /// for its portal, and a world pickup that is not inside any dungeon is one for itself.
    /// This is what decides where a wisp leads and when it lets go of a find.
    /// </summary>
    internal class Target
    {
        public readonly ZNetView View;
        public readonly Transform Point;
        public readonly string Name;

        public Target(ZNetView view, Transform point, string name)
        {
            View = view;
            Point = point;
            Name = name;
        }

        public bool IsAlive
        {
            // A target whose view was destroyed, or whose point transform is gone, is not alive.
            get { return View != null && View.IsValid() && Point != null; }
        }

        /// <summary>
        /// Whether a wisp should lead here.
        /// </summary>
        public virtual bool IsWanted
        {
            get { return true; }
        }

        /// <summary>
        /// What this is, for the dungeon report.
        /// </summary>
        public virtual string Describe()
        {
            return Name;
        }
    }

    /// <summary>
    /// An item on the ground, wanted when it is one they listed.
    /// </summary>
    internal sealed class PickupTarget : Target
    {
        private readonly PickableItem _pickup;
        private string _item;

        public PickupTarget(ZNetView view, PickableItem pickup, string name)
            : base(view, view.transform, name)
        {
            _pickup = pickup;
        }

        private string Item
        {
            get
            {
                // Cached only once a name is found. While the prefab is null it is looked up again
                // on each call.
                if (_item == null && _pickup.m_itemPrefab != null)
                {
                    _item = _pickup.m_itemPrefab.name;
                }
                return _item;
            }
        }

        public override bool IsWanted
        {
            // A pickup whose item is not known yet is never wanted.
            get { return Item != null && SourceTable.IsTrackedItem(Item); }
        }

        public override string Describe()
        {
            return Name + " (" + Item + ")";
        }
    }

    /// <summary>
    /// A gatherable, wanted while it can be picked right now.
    /// </summary>
    internal sealed class PickableTarget : Target
    {
        private readonly Pickable _pickable;

        public PickableTarget(ZNetView view, Pickable pickable, string name)
            : base(view, view.transform, name)
        {
            _pickable = pickable;
        }

        public override bool IsWanted
        {
            get { return _pickable.CanBePicked(); }
        }
    }

    /// <summary>
    /// A chest, wanted while it holds one of the tracked items, which is checked against the
    /// inventory as it is now and recalled until that changes.
    /// </summary>
    internal sealed class ChestTarget : Target
    {
        /// <summary>
        /// Counts actual inventory reads, the work the revision cache saves.
        /// </summary>
        public static int Reads;

        private readonly Container _container;
        private readonly bool _anyItem;

        public ChestTarget(ZNetView view, Container container, string name, bool anyItem)
            : base(view, view.transform, name)
        {
            _container = container;
            _anyItem = anyItem;
        }

        // Recalled against the container's revision, which moves on any change to its
        // inventory, so the wisps asking every second read the inventory once per change.
        private bool _known;
        private uint _revision;
        private bool _wanted;

        public override bool IsWanted
        {
            get
            {
                uint revision = _container.m_lastRevision;
                // A revision of uint.MaxValue reads as not wanted and is not cached, so the next
                // call checks again.
                if (revision == uint.MaxValue)
                {
                    return false;
                }
                if (_known && revision == _revision)
                {
                    return _wanted;
                }

                Reads++;
                _known = true;
                _revision = revision;
                // Any stops at the first tracked item, so a read can end before the whole
                // inventory is walked.
                _wanted = WantedItems().Any();
                return _wanted;
            }
        }

        public override string Describe()
        {
            // Reads the inventory on every call, not through the cache. Distinct lists an item
            // held in two stacks once.
            return Name + " (" + string.Join(", ", WantedItems().Distinct().ToArray()) + ")";
        }

        private System.Collections.Generic.IEnumerable<string> WantedItems()
        {
            Inventory inventory = _container.GetInventory();
            if (inventory == null)
            {
                yield break;
            }
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                // Items without a drop prefab never count. With _anyItem, every other item does.
                if (item.m_dropPrefab != null && (_anyItem || SourceTable.IsTrackedItem(item.m_dropPrefab.name)))
                {
                    yield return item.m_dropPrefab.name;
                }
            }
        }
    }
}
