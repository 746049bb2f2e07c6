using UnityEngine;
using Valheim.UI;

internal static partial class DirectWeaponsPatch
{
    // Opens the weapons wheel. Its group is made once from the game's item group template with the weapon and
    // tool item types; FilterWeaponWheelItems and WheelSkin.Arrange then choose and order the WEAPONS cells.
    internal static void OpenWeapons(RadialBase radial)
    {
        // The group is built on first use and then reused. Instantiating copies the template
        // asset, so renaming it and setting its item types leave the game's shared config
        // unchanged.
        if (!weapons)
        {
            weapons = Object.Instantiate(RadialData.SO.ItemGroupConfig);
            weapons.GroupName = "controller_weapons";
            weapons.ItemTypes = RadialData.SO.ItemGroupMappings.GetMapping("weaponstools").ItemTypes;
        }
        radial.Open(weapons, null);
    }
}
