/*
 * Keeps the local player's casting statistics in the PlayerMagicData held by
 * MagicController.Instance and turns them into a page for the page-book. Each recorder reads the
 * data through D and does nothing when there is no controller or no data; otherwise it updates its
 * counters and calls Dirty so the change gets saved. Page reads the same counters and assembles a
 * rich-text body from Lang strings. It returns null until at least one cast has been recorded.
 */
using System;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Galdr
{
    /// <summary>Casting done so far, written down as a page of the page-book.</summary>
    public static class Chronicle
    {
        /// <summary>
        /// Red and End are passed into Lang.F formats around key numbers so those values show in
        /// dark red in the rich text.
        /// </summary>
        private const string Red = "<color=#6b1d0c>";
        private const string End = "</color>";

        /// <summary>
        /// Null when no MagicController exists, and every recorder below checks for that before
        /// writing.
        /// </summary>
        private static PlayerMagicData D
        {
            get { return MagicController.Instance != null ? MagicController.Instance.Data : null; }
        }

        private static void Dirty()
        {
            if (MagicController.Instance != null) MagicController.Instance.MarkDirtySoft();
        }

        public static void Cast(SpellDef d, float mana, MagicController.Loud loud)
        {
            PlayerMagicData data = D;
            if (data == null || d == null) return;
            int n;
            // TryGetValue leaves n at 0 for a spell never cast, so its first cast stores 1.
            data.casts.TryGetValue(d.Id, out n);
            data.casts[d.Id] = n + 1;
            // Negative mana is clamped to zero so the total spent never goes down.
            data.manaSpent += Mathf.Max(0f, mana);
            if (loud == MagicController.Loud.Shout) data.shouts++;
            else if (loud == MagicController.Loud.Whisper) data.whispers++;
            // A firstCast of 0 means not yet set. The UTC ticks written here are turned back into
            // local time in Page.
            if (data.firstCast == 0)
                data.firstCast = DateTime.UtcNow.Ticks;
            Dirty();
        }

        public static void Misfire(float mana)
        {
            PlayerMagicData data = D;
            if (data == null) return;
            data.misfires++;
            data.manaSpent += Mathf.Max(0f, mana);
            Dirty();
        }

        public static void Hit(SpellDef d, float amount)
        {
            PlayerMagicData data = D;
            // Only a strictly larger amount is kept, so a hit equal to the current best leaves the
            // earlier spell recorded.
            if (data == null || d == null || amount <= data.bestHit) return;
            data.bestHit = amount;
            data.bestHitSpell = d.Id;
            Dirty();
        }

        public static void Rune()
        {
            PlayerMagicData data = D;
            if (data == null) return;
            data.runes++;
            Dirty();
        }

        public static void Combo()
        {
            PlayerMagicData data = D;
            if (data == null) return;
            data.combos++;
            Dirty();
        }

        public static void Kill()
        {
            PlayerMagicData data = D;
            if (data == null) return;
            data.kills++;
            Dirty();
        }

        private static string Name(string id)
        {
            SpellDef d = SpellDefs.Get(id);
            return d != null ? d.Name : "?";
        }

        public static BookText.Page Page()
        {
            PlayerMagicData data = D;
            // With no casts there is nothing to show, so there is no page.
            if (data == null || data.casts.Count == 0) return null;

            int total = 0;
            string fav = null;
            int favN = 0;
            // Counts are indexed by the element's integer value; hybrid spells go to two instead.
            int[] cast = new int[5];
            int two = 0;
            foreach (var kv in data.casts)
            {
                total += kv.Value;
                // Strict > keeps the first spell met on a tie: with two spells at 3 casts each,
                // the one the dictionary yields first stays favourite.
                if (kv.Value > favN) { favN = kv.Value; fav = kv.Key; }
                SpellDef d = SpellDefs.Get(kv.Key);
                // A spell id that SpellDefs no longer knows still counts toward total and
                // favourite, but toward no element.
                if (d == null) continue;
                if (d.IsHybrid) two += kv.Value;
                else cast[(int)d.Element] += kv.Value;
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("<i>").Append(Lang.T("chron.intro")).Append("</i>\n\n");
            // firstCast > 0 skips the "since" line when the first-cast time was never set.
            if (data.firstCast > 0)
                sb.Append(Lang.F("chron.since", new DateTime(data.firstCast, DateTimeKind.Utc).ToLocalTime().ToString(Lang.T("fmt.date"), CultureInfo.InvariantCulture))).Append('\n');

            sb.Append(Lang.F("chron.casts", Red, total, End)).Append('\n');
            if (fav != null)
                sb.Append(Lang.F("chron.favorite", Red, Name(fav), End, favN, Lang.Plural(favN, "plural.times"))).Append('\n');
            sb.Append('\n');

            // Elements are listed in SpellDefs.Ring order, and elements with zero casts are
            // skipped.
            foreach (Element el in SpellDefs.Ring)
                if (cast[(int)el] > 0)
                    sb.Append(Lang.F("chron.element", SpellDefs.ElementName(el), cast[(int)el])).Append('\n');
            if (two > 0)
                sb.Append(Lang.F("chron.element", Lang.T("booktext.two_elements"), two)).Append('\n');
            sb.Append('\n');

            sb.Append(Lang.F("chron.kills", Red, data.kills, End)).Append('\n');
            if (data.bestHit > 0f && !string.IsNullOrEmpty(data.bestHitSpell))
                sb.Append(Lang.F("chron.best", Red, Mathf.RoundToInt(data.bestHit), End, Name(data.bestHitSpell))).Append('\n');
            sb.Append(Lang.F("chron.mana", Mathf.RoundToInt(data.manaSpent))).Append('\n');

            if (data.shouts > 0 || data.whispers > 0)
                sb.Append(Lang.F("chron.loud", data.shouts, data.whispers)).Append('\n');
            if (data.quick > 0)
                sb.Append(Lang.F("chron.quick", data.quick)).Append('\n');
            if (data.misfires > 0)
                sb.Append(Lang.F("chron.misfires", data.misfires)).Append('\n');
            if (data.runes > 0)
                sb.Append(Lang.F("chron.runes", data.runes)).Append('\n');
            if (data.combos > 0)
                sb.Append(Lang.F("chron.combos", data.combos)).Append('\n');

            // TrimEnd drops the trailing newlines left after the last line that was appended.
            return new BookText.Page
            {
                Key   = "chron.title",
                Title = Lang.T("chron.title"),
                Body  = sb.ToString().TrimEnd(),
                Small = true
            };
        }
    }
}
