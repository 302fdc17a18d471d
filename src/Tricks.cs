/*
 * Lists the learnable tricks, each tied to one spell kind, and tracks which ones the current
 * character knows. Lookups by id or by kind scan All linearly. Knowledge lives in the tricks
 * collection of MagicController.Instance.Data, which Learn adds to before marking the data dirty.
 */
namespace Galdr
{
    using System.Collections.Generic;

    // Learned tricks: each one changes how one spell kind behaves. Known tricks are kept in the player's magic data.
    public static class Tricks
    {
        /// <summary>
        /// Id is the key stored in the player's data; Kind is the spell it changes.
        /// </summary>
        public class Def
        {
            public string Id;
            public Tx Name;
            public Tx Desc;
            public SpellKind Kind;
        }

        // One trick per spell kind.
        public static readonly List<Def> All = new List<Def>
        {
            new Def { Id = "meteor", Kind = SpellKind.Meteor, Name = new Tx("tricks.shattered_meteor"), Desc = new Tx("tricks.the_meteor_splits_in_the") },
            new Def { Id = "chain", Kind = SpellKind.Chain, Name = new Tx("tricks.forked_lightning"), Desc = new Tx("tricks.chain_lightning_jumps_to_five") },
            new Def { Id = "drain", Kind = SpellKind.Drain, Name = new Tx("tricks.hungry_blood"), Desc = new Tx("tricks.life_drain_heals_for_all") },
            new Def { Id = "shards", Kind = SpellKind.IceShard, Name = new Tx("tricks.shard_fan"), Desc = new Tx("tricks.ice_shard_flies_as_a") },
            new Def { Id = "heal", Kind = SpellKind.Heal, Name = new Tx("tricks.warm_hands"), Desc = new Tx("tricks.mend_also_touches_those_standing") },
            new Def { Id = "blast", Kind = SpellKind.Explosion, Name = new Tx("tricks.dry_tinder"), Desc = new Tx("tricks.everyone_caught_in_the_blast") },
            new Def { Id = "freeze", Kind = SpellKind.Freeze, Name = new Tx("tricks.long_winter"), Desc = new Tx("tricks.freeze_also_catches_enemies_next") },
        };

        public static Def ById(string id)
        {
            foreach (var def in All) if (def.Id == id) return def;
            return null;
        }

        public static Def For(SpellKind k)
        {
            // Returns the first match; each kind appears once in All, so the match is unique.
            foreach (var def in All) if (def.Kind == k) return def;
            return null;
        }

        /// <summary>
        /// Read on every access, so it follows the current controller instance and is null when
        /// there is none.
        /// </summary>
        static PlayerMagicData D { get { return MagicController.Instance != null ? MagicController.Instance.Data : null; } }

        /// <summary>
        /// False when there is no controller or no data.
        /// </summary>
        public static bool Knows(string id) { return D != null && D.tricks.Contains(id); }

        public static bool Has(SpellKind k)
        {
            Def def = For(k);
            // False for a kind that has no trick in All.
            return def != null && Knows(def.Id);
        }

        // False when there is no character, the trick is unknown or already learned.
        public static bool Learn(string id)
        {
            if (D == null || ById(id) == null || D.tricks.Contains(id)) return false;
            // The checks above ensure that only ids defined in All are stored, and each one at
            // most once.
            D.tricks.Add(id);
            MagicController.Instance.MarkDirty();
            return true;
        }
    }
}
