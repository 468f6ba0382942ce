/*
 * Runs a console session on a freshly started world. It first prints the placed crate's build
 * cost, then reads one command per line, splits it on spaces and turns it into calls on World, the
 * crate, the plug-in's config or the scene. Arguments that raise an index, format or key-not-found
 * error are reported, and the loop goes on. After each line that is not blank, the player's queued
 * messages are printed and cleared. The engine then advances one 0.02-second frame, so deferred
 * destroys and Update calls take effect before the next command.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace TigerPlatesExample
{
    public static class Program
    {
        public static void Main()
        {
            World w = World.Start();
            // The bool test of an engine object is false both for null and for a destroyed object.
            // Crate stays null when the Feaster's piece table holds no crate piece.
            if (!w.Crate) { Console.WriteLine("No crate could be placed"); return; }
            var cost = w.Crate.GetComponent<Piece>().m_resources;
            Console.WriteLine("Placed the crate; cost: " + string.Join(", ", cost.Select(r => r.m_amount + " " + r.m_resItem.name)));
            GameObject ward = null;
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (a.Length == 0) continue;
                try
                {
                    switch (a[0])
                    {
                        case "give":
                            // Syntax is give <item> <count> [quality] [key=value ...]. A fourth
                            // word without '=' is the quality; otherwise the quality is 1. Each
                            // word from the fourth on that holds '=' goes into the custom data,
                            // keyed by the text before the first '='. For example, "give Bread 5 2
                            // owner=me" gives quality 2 and the data {owner: me}.
                            w.Give(a[1], int.Parse(a[2]), a.Length > 3 && !a[3].Contains("=") ? int.Parse(a[3]) : 1,
                                a.Skip(3).Where(s => s.Contains("=")).ToDictionary(s => s.Split('=')[0], s => s.Split('=')[1]));
                            break;
                        case "use": w.Use(a[1]); break;
                        case "take": w.Interact(); break;
                        case "takeone": case "clear": w.Interact(modifier: true); break;
                        case "storeall": w.Interact(alt: true); break;
                        case "hover":
                            Console.WriteLine(Localization.instance.Localize(w.Crate.GetHoverName()));
                            Console.WriteLine(w.Crate.GetHoverText());
                            break;
                        // The numbers parse with the invariant culture, so the decimal separator
                        // is '.' whatever the machine's locale.
                        case "drop": w.Drop(a[1], int.Parse(a[2]), float.Parse(a[3], CultureInfo.InvariantCulture)); break;
                        case "wait": w.Wait(float.Parse(a[1], CultureInfo.InvariantCulture)); break;
                        // The words after the key are joined again, so a value may contain spaces.
                        // An entry that was never bound throws KeyNotFoundException, which is
                        // reported below.
                        case "set": w.Plugin.Config[a[1], a[2]].SetSerializedValue(string.Join(" ", a.Skip(3))); break;
                        case "ward":
                            // Any earlier ward is destroyed first, so "ward on" twice leaves one
                            // ward, and any word other than "on" just removes it. The old ward
                            // lingers until the frame step at the end of this pass.
                            if (ward) UnityEngine.Object.Destroy(ward);
                            ward = null;
                            if (a[1] == "on") { ward = new GameObject("guard_stone"); ward.AddComponent<PrivateArea>(); }
                            break;
                        case "destroy": w.Crate.GetComponent<WearNTear>().Destroy(); break;
                        case "inv":
                            foreach (var it in w.Player.GetInventory().GetAllItems()) Console.WriteLine(Describe(it));
                            break;
                        case "ground":
                            foreach (var d in UnityEngine.Object.FindObjectsOfType<ItemDrop>())
                                Console.WriteLine(Describe(d.m_itemData) + " at " + d.transform.position);
                            break;
                        case "tree": Tree(w.Crate ? w.Crate.transform : null, ""); break;
                        default: Console.WriteLine("unknown command"); break;
                    }
                }
                catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is KeyNotFoundException)
                {
                    Console.WriteLine("bad command: " + e.Message);
                }
                // Messages queued by this command are shown once and then dropped.
                foreach (string m in w.Player.m_messages) Console.WriteLine("> " + m);
                w.Player.m_messages.Clear();
                Engine.Step(0.02f);
            }
        }

        /// <summary>
        /// Gives, for example, "Bread x5 q2 owner=me".
        /// </summary>
        private static string Describe(ItemDrop.ItemData it)
        {
            return Localization.instance.Localize(it.m_shared.m_name) + " x" + it.m_stack + " q" + it.m_quality
                + string.Concat(it.m_customData.Select(p => " " + p.Key + "=" + p.Value));
        }

        /// <summary>
        /// Prints the object and then each child, recursively, two spaces deeper. Each line shows
        /// the scale, plus the mesh bounds size, the renderer state and the _Color value wherever
        /// those exist.
        /// </summary>
        private static void Tree(Transform t, string indent)
        {
            if (!t) { Console.WriteLine("(no crate)"); return; }
            var mf = t.GetComponent<MeshFilter>();
            var r = t.GetComponent<Renderer>();
            string mesh = mf && mf.sharedMesh ? " mesh " + mf.sharedMesh.bounds.size : "";
            string render = r ? " renderer " + (r.enabled ? "on" : "off") : "";
            var mat = r ? r.sharedMaterial : null;
            string color = mat && mat.HasProperty("_Color") ? " colour " + mat.GetColor("_Color") : "";
            Console.WriteLine(indent + t.name + (t.gameObject.activeSelf ? "" : " (inactive)") + " scale " + t.localScale + mesh + render + color);
            foreach (Transform c in t) Tree(c, indent + "  ");
        }
    }
}
