/*
 * Holds the serializable progress of one character: a list of per-spell states plus the element
 * choice, knowledge, core ranks and collected lists. It also provides lookup by spell id, repair
 * of missing parts after loading, and a one-line summary for the log.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Galdr
{
    /// <summary>The state of one spell for a character: unlock, ranks, name and bound words.</summary>
    [Serializable]
    public class SpellState
    {
        public string id;
        public bool unlocked;
        /// <summary>
        /// Indexed 0 to 2 by the stat argument of Progression.Rank and RankCost.
        /// </summary>
        public int[] ranks = new int[3];     // power, mana, cooldown
        public string name = "";
        public List<string> forms = new List<string>();

        /// <summary>
        /// Sum of the three stats. When ranks are bought through Progression, each stat is capped
        /// at MaxRank, so the sum reaches at most 30.
        /// </summary>
        public int TotalRanks { get { return ranks[0] + ranks[1] + ranks[2]; } }
        public bool HasWord { get { return forms != null && forms.Count > 0; } }
    }

    /// <summary>All magic progress of one character.</summary>
    [Serializable]
    public class PlayerMagicData
    {
        /// <summary>
        /// UTC ticks written by Persistence.Save. Load keeps whichever copy has the larger value.
        /// </summary>
        public long savedAt;
        public float knowledge;
        public float healProgress;
        public int bookPages;
        public int version = 1;
        /// <summary>
        /// -1 means no element has been chosen yet; otherwise this is the Element value cast to
        /// int.
        /// </summary>
        public int native = -1;
        public List<SpellState> spells = new List<SpellState>();
        public int[] core = new int[3];
        public List<string> stones = new List<string>();
        public List<int> bosses = new List<int>();
        public List<string> trophies = new List<string>();
        public List<string> tricks = new List<string>();

        /// <summary>
        /// Linear search that returns the first entry with the id. With create set, an unknown id
        /// gets a new locked entry with zero ranks appended; otherwise the result is null.
        /// </summary>
        public SpellState Get(string id, bool create)
        {
            for (int i = 0; i < spells.Count; i++)
                if (spells[i].id == id) return spells[i];
            if (!create) return null;
            SpellState s = new SpellState { id = id };
            spells.Add(s);
            return s;
        }

        /// <summary>Fills in anything missing or malformed after loading.</summary>
        public void Sanitize()
        {
            if (spells == null) spells = new List<SpellState>();
            // A core array of the wrong length is replaced with zeros rather than resized, so its
            // values are lost.
            if (core == null || core.Length != 3) core = new int[3];
            if (stones == null) stones = new List<string>();
            if (bosses == null) bosses = new List<int>();
            if (trophies == null) trophies = new List<string>();
            if (tricks == null) tricks = new List<string>();
            foreach (SpellState s in spells)
            {
                if (s.ranks == null || s.ranks.Length != 3) s.ranks = new int[3];
                if (s.forms == null) s.forms = new List<string>();
                if (s.name == null) s.name = "";
            }
        }

        public string Summary()
        {
            int open = 0;
            foreach (SpellState s in spells) if (s.unlocked) open++;
            // Knowledge is floored for display, so 12.9 shows as 12.
            string element = native >= 0 ? SpellDefs.ElementName((Element)native) : "не выбрана";
            int words = 0;
            foreach (SpellState s in spells) if (s.HasWord) words++;
            return "стихия " + element + ", Знаний " + Mathf.FloorToInt(knowledge).ToString()
                + ", открыто заклинаний " + open.ToString() + ", слов " + words.ToString();
        }
    }
}
