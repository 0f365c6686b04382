/*
 * Declares enums that name fixed integer values: notebook indices, chat colors, output targets,
 * equipment slots, icon ids and spell schools. All except eEquipMask are plain numbered values.
 * eEquipMask gives each slot its own bit.
 */
using System;
using Decal.Adapter.Wrappers;
using Decal.Adapter;

namespace EvviBex {
    /// <summary>
    /// Values run from 0 to 4 in declaration order, so each value equals its member's position.
    /// </summary>
    internal enum eNbkMain {
        Main = 0,
        DeathItems = 1,
        Equipment = 2,
        Tinks = 3,
        About = 4,
    };
    internal enum eNbkEquipment {
        Global = 0,
        Char = 1,
        PaperDoll = 2,
        Settings = 3,
    }
    internal enum eNbkBelowEquipment {
        unfiltered = 0,
        filtered = 1,
    }

    /// <summary>
    /// The values are not consecutive. Each number is used exactly as given.
    /// </summary>
    internal enum eChatColors {
        Green = 1,
        White = 2,
        Purple = 5,
        Red = 6,
        DarkBlue = 7,
        Grey = 12,
    };
    /// <summary>
    /// Values run from 0 to 6 in order. CLIENTONLY, being 0, is the value an unassigned field of
    /// this type holds.
    /// </summary>
    internal enum eOutputOptions {
        CLIENTONLY = 0,
        SAY = 1,
        FELLOW = 2,
        ALLEGIANCE = 3,
        RETELL = 4,
        TRADE = 5,
        CLIPBOARD = 6,
    }
    /// <summary>
    /// Every member is a distinct single bit. A mask of several slots is their bitwise OR, and a
    /// slot is present when mask &amp; slot is nonzero.
    /// </summary>
    internal enum eEquipMask {
        head = 0x1,
        underwear_chest = 0x2,
        underwear_abdomen = 0x4,
        underwear_upper_arms = 0x8,
        underwear_lower_arms = 0x10,
        hands = 0x20,
        underwear_upper_legs = 0x40,
        underwear_lower_legs = 0x80,
        feet = 0x100,
        outerwear_chest = 0x200,
        outerwear_abdomen = 0x400,
        outerwear_upper_arms = 0x800,
        outerwear_lower_arms = 0x1000,
        outerwear_upper_legs = 0x2000,
        outerwear_lower_legs = 0x4000,
        necklace = 0x8000,
        bracelet_right = 0x10000,
        bracelet_left = 0x20000,
        ring_right = 0x40000,
        ring_left = 0x80000,
        melee_weapon = 0x100000,
        shield = 0x200000,
        /// <summary>
        /// Listed out of numeric order, which has no effect: 0x2000000 lies above wand's 0x1000000.
        /// </summary>
        twohand_weapon = 0x2000000,
        missile_weapon = 0x400000,
        ammunition = 0x800000,
        wand = 0x1000000,
        trinket = 0x4000000,
    }
    internal enum eIconIds {
        ApplyGreenOk = 0x11F9,
        ApplyRedDenied = 0x11F8,
        DamageAcid = 0x13AE,
        DamageBludg = 0x1929,
        DamageCold = 0x1379,
        DamageFire = 0x1374,
        DamageLight = 0x13AD,
        DamagePierc = 0x192B,
        DamageSlash = 0x192A,
        ArrowGreenUp = 0x28FC,
        ArrowRedDown = 0x28FD,
    }
    internal enum eSchoolId {
        War = 1,
        Life = 2,
        Item = 3,
        Creature = 4,
    }
}
