/*
 * Switches off live roaches in or above an item until the item is picked up or placed in the
 * inventory. Give collects the active, non-dead DEN_Roach components in the item's children and
 * the nearest one up its parents, marks them inactive and hooks both item events to Let. Let
 * reactivates the roaches once, unhooks and removes the component.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
namespace HerobrineNotRemoved;

// Roaches on or around a pulled item are switched off until the item is picked up or put away.
public class ArchieStill : MonoBehaviour
{
    private Item_Object io;
    private UnityAction placed;
    private readonly List<DEN_Roach> roaches = new();
    private bool done;

    internal static void Give(Item_Object io)
    {
        // One per item; an item without roaches to still gets no component at all.
        if (io == null || io.GetComponent<ArchieStill>() != null) return;
        var rs = new List<DEN_Roach>();
        foreach (var r in io.GetComponentsInChildren<DEN_Roach>())
            if (r.active && !r.dead) rs.Add(r);
        var mine = io.GetComponentInParent<DEN_Roach>();
        // GetComponentInParent also checks the item itself, so Contains stops a roach from being
        // added twice.
        if (mine != null && mine.active && !mine.dead && !rs.Contains(mine)) rs.Add(mine);
        if (rs.Count == 0) return;
        var t = io.gameObject.AddComponent<ArchieStill>();
        t.io = io;
        foreach (var r in rs)
        {
            r.active = false;
            t.roaches.Add(r);
        }
        io.onPickup += t.Taken;
        t.placed = t.Placed;
        io.onPlaceInInventory?.AddListener(t.placed);
    }

    private void Taken(Item_Object o)
    {
        Let();
    }

    private void Placed()
    {
        Let();
    }

    private void Let()
    {
        if (done) return;
        done = true;
        // Only the roaches this component switched off are turned back on.
        foreach (var roach in roaches)
            if (roach != null) roach.active = true;
        Unhook();
        Destroy(this);
    }

    private void Unhook()
    {
        if (io == null) return;
        io.onPickup -= Taken;
        if (placed != null) io.onPlaceInInventory?.RemoveListener(placed);
    }

    private void OnDestroy()
    {
        // If the component is destroyed before Let runs, the roaches stay inactive and only the
        // listeners are removed.
        if (!done) Unhook();
    }
}
