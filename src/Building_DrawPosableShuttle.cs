/*
 * A passenger shuttle whose drawn position can be shifted temporarily by a turret offset and then
 * restored. It is driven by the burst-shot patch through the turret interface.
 */
using System.Collections.Generic;

using RimWorld;

using UnityEngine;

using Verse;

namespace EponaAirship;

public class Building_DrawPosableShuttle : Building_PassengerShuttle, CompAttachTurret.IHasCompAttachTurret
{
    private Vector3 currentWeaponOffset = Vector3.zero;
    private Vector3 originalDrawPos;
    private bool drawPosModified;

    public override Vector3 DrawPos
    {
        get
        {
            // While shifted, the base position saved at the first shift is used, so the offsets
            // are not added onto an already shifted value.
            if (drawPosModified)
            {
                return originalDrawPos + currentWeaponOffset;
            }
            return base.DrawPos;
        }
    }

    public void SetWeaponDrawPosForWeapon(CompAttachTurret weapon)
    {
        // Later calls before a return only replace the offset and keep the first saved base.
        if (!drawPosModified)
        {
            originalDrawPos = base.DrawPos;
            drawPosModified = true;
        }
        currentWeaponOffset = weapon.DrawOffset;
    }

    /// <summary>
    /// Turns the shift off entirely.
    /// </summary>
    public void ReturnDrawPos()
    {
        currentWeaponOffset = Vector3.zero;
        drawPosModified = false;
    }

    public IEnumerable<CompAttachTurret> GetAllCompAttachTurrets()
    {
        return GetComps<CompAttachTurret>();
    }

    public override void ExposeData()
    {
        base.ExposeData();
    }

    public override void Destroy(DestroyMode mode = DestroyMode.Vanish)
    {
        base.Destroy(mode);
    }
}
