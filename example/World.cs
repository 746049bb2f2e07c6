// The example's world, built the way a game session holds it: item prefabs and recipes in ObjectDB, an offering
// bowl, an item stand, an armor stand and a boss with drops in ZNetScene, a chest, a workbench, and the local
// player with a starting inventory. The tests build the same world.
using System.Collections.Generic;
using UnityEngine;

public static class World
{
    /// <summary>
    /// Player, Chest and Workbench are set by Build and read by Program and by the tests. They are
    /// null until Build runs.
    /// </summary>
    public static Player Player;
    public static Container Chest;
    public static CraftingStation Workbench;
    /// <summary>
    /// Holder for every prefab made here. Build deactivates it before any prefab is created.
    /// </summary>
    private static Transform prefabs;

    /// <summary>
    /// Creates the object with the given components and parents it under the holder. Passing false
    /// for worldPositionStays keeps the local transform as created.
    /// </summary>
    private static GameObject Prefab(string name, params System.Type[] components)
    {
        var prefab = new GameObject(name, components);
        prefab.transform.SetParent(prefabs, false);
        return prefab;
    }

    /// <summary>
    /// Makes an item prefab with its ItemDrop data and registers it in ObjectDB.m_items, so
    /// GetItemPrefab can find it by name. Because Recipe and Give look prefabs up this way, every
    /// item must be created before the recipes and the starting inventory.
    /// </summary>
    private static ItemDrop.ItemData Item(string prefab, string token, string english, ItemDrop.ItemData.ItemType type,
        int maxStack = 1, float food = 0f)
    {
        GameObject item = Prefab(prefab, typeof(ItemDrop));
        ItemDrop.ItemData data = item.GetComponent<ItemDrop>().m_itemData;
        // The drop prefab points back to the item's own object, so any item data copied from it
        // still refers to this prefab.
        data.m_dropPrefab = item;
        // The name is a localization key. AddWord below registers it without the "$", so
        // Localize("$item_club") gives "Club" and Program.Name prints readable names.
        data.m_shared.m_name = "$" + token;
        data.m_shared.m_description = "$" + token + "_description";
        data.m_shared.m_itemType = type;
        data.m_shared.m_maxStackSize = maxStack;
        data.m_shared.m_food = food;
        // Only single items track durability: a Club (max stack 1) does, while arrows (100) or
        // trophies (20) do not.
        data.m_shared.m_useDurability = maxStack == 1;
        // Every item gets one 2×2 sprite, so its icon list is never empty.
        data.m_shared.m_icons = new[] { Sprite.Create(new Texture2D(2, 2), new Rect(0, 0, 2, 2), Vector2.zero) };
        Localization.instance.AddWord(token, english);
        // The description key gets a generated sentence, for example "Crude bow" gives "A crude
        // bow.".
        Localization.instance.AddWord(token + "_description", "A " + english.ToLowerInvariant() + ".");
        ObjectDB.instance.m_items.Add(item);
        return data;
    }

    /// <summary>
    /// Each piece is described as "category/tag/name", and any fourth part marks it as a favorite.
    /// For example, "Building/Wood/wood_wall/fav" gives category Building, tag Wood, name wood_wall
    /// and favorite true, while "Building/Wood/wood_floor" gives favorite false.
    /// </summary>
    private static PieceTable Pieces(string table, params string[] pieces)
    {
        PieceTable result = Prefab(table, typeof(PieceTable)).GetComponent<PieceTable>();
        foreach (string description in pieces)
        {
            string[] parts = description.Split('/');
            GameObject piece = Prefab(parts[2], typeof(Piece));
            Piece info = piece.GetComponent<Piece>();
            info.m_category = parts[0];
            info.m_tag = parts[1];
            info.m_name = parts[2];
            info.m_favorite = parts.Length > 3;
            result.m_pieces.Add(piece);
        }
        return result;
    }

    /// <summary>
    /// The resources alternate a prefab name and a count. For example, "Wood", 10, "DeerHide", 2
    /// gives two requirements. An odd count of arguments throws IndexOutOfRangeException on the
    /// last name, and a mismatched type throws InvalidCastException from the casts.
    /// </summary>
    private static void Recipe(string item, CraftingStation station, int amount, params object[] resources)
    {
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.m_item = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>();
        recipe.m_amount = amount;
        recipe.m_craftingStation = station;
        var requirements = new List<Recipe.Requirement>();
        for (int index = 0; index < resources.Length; index += 2)
            requirements.Add(new Recipe.Requirement
            {
                m_resItem = ObjectDB.instance.GetItemPrefab((string)resources[index]).GetComponent<ItemDrop>(),
                m_amount = (int)resources[index + 1],
            });
        recipe.m_resources = requirements.ToArray();
        ObjectDB.instance.m_recipes.Add(recipe);
    }

    // Puts one item of the prefab into the player's inventory, as a loaded save does.
    public static ItemDrop.ItemData Give(string prefab, int stack = 1)
    {
        // The stack argument overrides the stack size, and the same ItemData added to the
        // inventory is returned to the caller.
        ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = stack;
        Player.GetInventory().AddItem(item);
        return item;
    }

    public static void Build()
    {
        // The game scene is built first, before any of the world's objects are created.
        GameScene.Build();
        prefabs = new GameObject("WorldPrefabs").transform;
        prefabs.gameObject.SetActive(false);
        // Item and the later steps read ObjectDB.instance and ZNetScene.instance, so both objects
        // are created before any of them.
        new GameObject("ObjectDB", typeof(ObjectDB));
        new GameObject("ZNetScene", typeof(ZNetScene));
        var oneHanded = ItemDrop.ItemData.ItemType.OneHandedWeapon;
        Item("AxeFlint", "item_axe_flint", "Flint axe", oneHanded);
        Item("Club", "item_club", "Club", oneHanded);
        Item("KnifeButcher", "item_knife_butcher", "Butcher knife", oneHanded);
        Item("SledgeStagbreaker", "item_sledge_stagbreaker", "Stagbreaker", ItemDrop.ItemData.ItemType.TwoHandedWeapon);
        Item("Bow", "item_bow", "Crude bow", ItemDrop.ItemData.ItemType.Bow);
        Item("ShieldWood", "item_shield_wood", "Wood shield", ItemDrop.ItemData.ItemType.Shield);
        // The hammer, hoe and cultivator each get their own PieceTable of build pieces. The
        // hammer's table lists eleven pieces, two of them favorites.
        Item("Hammer", "item_hammer", "Hammer", ItemDrop.ItemData.ItemType.Tool).m_shared.m_buildPieces =
            Pieces("HammerPieces", "Building/Wood/wood_wall/fav", "Building/Wood/wood_floor", "Building/Wood/wood_roof",
                "Building/Wood/wood_door", "Building/Wood/wood_beam", "Building/Stone/stone_wall",
                "Crafting/Stations/piece_workbench/fav", "Crafting/Stations/forge", "Furniture/Seating/bench",
                "Misc/Offerings/itemstand", "Misc/Offerings/armorstand");
        Item("Hoe", "item_hoe", "Hoe", ItemDrop.ItemData.ItemType.Tool).m_shared.m_buildPieces = Pieces("HoePieces", "Ground/Level/level_ground");
        Item("Cultivator", "item_cultivator", "Cultivator", ItemDrop.ItemData.ItemType.Tool).m_shared.m_buildPieces =
            Pieces("CultivatorPieces", "Plants/Seeds/sapling_carrot");
        // "Wood" gives prefab ArrowWood, key item_arrow_wood and the name "Wood arrow"; "Flint" is
        // renamed to "Flinthead arrow". All three stack to 100 and share the ammo type "arrow".
        foreach (var arrow in new[] { "Wood", "Fire", "Flint" })
            Item("Arrow" + arrow, "item_arrow_" + arrow.ToLowerInvariant(), (arrow == "Flint" ? "Flinthead" : arrow) + " arrow",
                ItemDrop.ItemData.ItemType.Ammo, 100).m_shared.m_ammoType = "arrow";
        // The last two arguments are the maximum stack and the food value: cooked meat stacks to
        // 20 and has a food value of 30.
        Item("CookedMeat", "item_cookedmeat", "Cooked meat", ItemDrop.ItemData.ItemType.Consumable, 20, 30f);
        Item("Raspberry", "item_raspberries", "Raspberries", ItemDrop.ItemData.ItemType.Consumable, 50, 10f);
        Item("Honey", "item_honey", "Honey", ItemDrop.ItemData.ItemType.Consumable, 50, 8f);
        foreach (var mead in new[] { "MeadHealthMinor/mead_hp_minor/Minor healing mead", "MeadStaminaMinor/mead_stamina_minor/Minor stamina mead",
            "Pukeberries/pukeberries/Pukeberries" })
        {
            // "MeadHealthMinor/mead_hp_minor/Minor healing mead" gives prefab MeadHealthMinor, key
            // item_mead_hp_minor and the English name. Each of the three items stacks to 10 and
            // gets a fresh StatusEffect as its consume effect.
            string[] parts = mead.Split('/');
            Item(parts[0], "item_" + parts[1], parts[2], ItemDrop.ItemData.ItemType.Consumable, 10).m_shared.m_consumeStatusEffect =
                ScriptableObject.CreateInstance<StatusEffect>();
        }
        foreach (var material in new[] { "Wood/wood/Wood", "Stone/stone/Stone", "Coins/coins/Coins", "Resin/resin/Resin", "Flint/flint/Flint",
            "DeerHide/deerhide/Deer hide", "HardAntler/hardantler/Hard antler", "WitheredBone/witheredbone/Withered bone" })
        {
            string[] parts = material.Split('/');
            // Materials follow the same "prefab/key/name" pattern, for example key item_deerhide,
            // and each stacks to 50.
            Item(parts[0], "item_" + parts[1], parts[2], ItemDrop.ItemData.ItemType.Material, 50);
        }
        foreach (var trophy in new[] { "TrophyDeer/Deer trophy", "TrophyBoar/Boar trophy", "TrophyEikthyr/Eikthyr trophy" })
        {
            string[] parts = trophy.Split('/');
            // The key is the lowercased prefab name, so TrophyDeer gives item_trophydeer.
            Item(parts[0], "item_" + parts[0].ToLowerInvariant(), parts[1], ItemDrop.ItemData.ItemType.Trophy, 20);
            // Each trophy prefab gets an empty child named "attach".
            new GameObject("attach").transform.SetParent(ObjectDB.instance.GetItemPrefab(parts[0]).transform, false);
        }
        Item("ArmorLeatherChest", "item_chest_leather", "Leather tunic", ItemDrop.ItemData.ItemType.Chest);
        Item("HelmetLeather", "item_helmet_leather", "Leather helmet", ItemDrop.ItemData.ItemType.Helmet);
        Item("CapeDeerHide", "item_cape_deerhide", "Deer hide cape", ItemDrop.ItemData.ItemType.Shoulder);
        Item("BeltStrength", "item_beltstrength", "Megingjord", ItemDrop.ItemData.ItemType.Utility);

        GameObject bowl = Prefab("offeraltar_deer", typeof(OfferingBowl));
        // The offering bowl takes the deer trophy as its boss item, which ties it to the
        // TrophyDeer item made above.
        bowl.GetComponent<OfferingBowl>().m_bossItem = ObjectDB.instance.GetItemPrefab("TrophyDeer").GetComponent<ItemDrop>();
        GameObject stand = Prefab("itemstand", typeof(ItemStand));
        stand.GetComponent<ItemStand>().m_supportedTypes.Add(ItemDrop.ItemData.ItemType.Trophy);
        GameObject armorStand = Prefab("ArmorStand", typeof(ArmorStand));
        var slot = new ArmorStand.ArmorStandSlot();
        // The armor stand has one slot that accepts chest, leg and helmet items.
        slot.m_supportedTypes.AddRange(new[] { ItemDrop.ItemData.ItemType.Chest, ItemDrop.ItemData.ItemType.Legs, ItemDrop.ItemData.ItemType.Helmet });
        armorStand.GetComponent<ArmorStand>().m_slots.Add(slot);
        GameObject boss = Prefab("Eikthyr", typeof(Character), typeof(CharacterDrop));
        boss.GetComponent<Character>().m_boss = true;
        // The boss prefab drops the Eikthyr trophy and hard antler, so both items must already
        // exist in ObjectDB.
        foreach (string drop in new[] { "TrophyEikthyr", "HardAntler" })
            boss.GetComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = ObjectDB.instance.GetItemPrefab(drop) });
        // These four prefabs are registered in ZNetScene rather than ObjectDB, since they are not
        // items.
        ZNetScene.instance.m_prefabs.AddRange(new[] { bowl, stand, armorStand, boss });

        // Unlike the prefabs, the workbench is a scene object outside the inactive holder. No
        // localization word is added here for its "$piece_workbench" name.
        Workbench = new GameObject("piece_workbench", typeof(CraftingStation)).GetComponent<CraftingStation>();
        Workbench.m_name = "$piece_workbench";
        Recipe("ArmorLeatherChest", Workbench, 1, "DeerHide", 6);
        Recipe("HelmetLeather", Workbench, 1, "DeerHide", 4);
        Recipe("Club", Workbench, 1, "Wood", 6);
        Recipe("Bow", Workbench, 1, "Wood", 10, "DeerHide", 2);
        // One craft of wood arrows yields 20 arrows for 8 wood.
        Recipe("ArrowWood", Workbench, 20, "Wood", 8);
        Recipe("Cultivator", Workbench, 1, "Wood", 5, "Stone", 5);
        // The hammer and hoe recipes have no crafting station.
        Recipe("Hammer", null, 1, "Wood", 3, "Stone", 2);
        Recipe("Hoe", null, 1, "Wood", 5, "Stone", 2);

        Chest = new GameObject("Chest", typeof(Container)).GetComponent<Container>();
        // Each entry is "prefab/stack", so "Resin/12" puts 12 resin in the chest. Each item is a
        // Clone of the prefab's item data.
        foreach (var content in new[] { "Resin/12", "Flint/6", "Wood/25", "DeerHide/8" })
        {
            string[] parts = content.Split('/');
            ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(parts[0]).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = int.Parse(parts[1]);
            Chest.GetInventory().AddItem(item);
        }

        Player = new GameObject("Player", typeof(Player), typeof(PlayerController)).GetComponent<Player>();
        // The controller is linked to the player, and the player is set as the local player.
        Player.GetComponent<PlayerController>().m_character = Player;
        Player.m_localPlayer = Player;
        foreach (var start in new[] { "AxeFlint", "Club", "SledgeStagbreaker", "Hammer", "Hoe", "Cultivator", "Bow", "ShieldWood",
            "ArrowWood/50", "ArrowFire/20", "CookedMeat/5", "Raspberry/10", "Honey/5", "MeadHealthMinor/3", "MeadStaminaMinor/2",
            "Pukeberries/4", "Wood/30", "Stone/20", "Coins/50", "TrophyDeer/2", "TrophyBoar" })
        {
            string[] parts = start.Split('/');
            // An entry without a count adds a stack of 1. For example, "TrophyBoar" gives 1 and
            // "ArrowWood/50" gives 50.
            Give(parts[0], parts.Length > 1 ? int.Parse(parts[1]) : 1);
        }
        // Equips whichever item comes first in the inventory's item list, then the wood arrows,
        // found by their name key.
        Player.EquipItem(Player.GetInventory().GetAllItems()[0]);
        Player.EquipItem(Player.GetInventory().GetAllItems().Find(item => item.m_shared.m_name == "$item_arrow_wood"));
    }

    // The foods the player keeps in the FOOD slots of Controller Forge Slots (a loaded plug-in's saved state).
    public static void PlaceFoods()
    {
        // Foods fill the slot ids in order: cooked meat goes to Food1, raspberries to Food2 and
        // honey to Food3, because slot++ increments after each use.
        int slot = 1;
        foreach (string food in new[] { "$item_cookedmeat", "$item_raspberries", "$item_honey" })
            ControllerForgeSlots.PlayerInventoryOperations.MoveToSlot(
                Player.GetInventory().GetAllItems().Find(item => item.m_shared.m_name == food),
                ControllerForgeSlots.API.FindSlot("Food" + slot++));
    }
}
