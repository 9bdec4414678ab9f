/*
 * Queues a labelled keyboard-shortcut setting as one more row in the key menu's shared s_rows
 * list.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RingsOfPower
{
    internal static partial class KeyMenu
    {
        internal static void Add(string label, ConfigEntry<KeyboardShortcut> entry)
        {
            s_rows.Add(new Row { Label = label, Entry = entry });
        }
    }
}
