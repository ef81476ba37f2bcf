// Stand-in for the game's own content: a few plain cards, powers, relics, orbs, monsters, encounters, ancients, acts, characters and pools.
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Entities.Relics;
using MegaCrit.Sts2.Core.GameActions.Multiplayer;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.Ancients;
using MegaCrit.Sts2.Core.Models.CardPools;
using MegaCrit.Sts2.Core.Models.Cards;
using MegaCrit.Sts2.Core.Models.Monsters;
using MegaCrit.Sts2.Core.Models.Orbs;
using MegaCrit.Sts2.Core.Models.Powers;
using MegaCrit.Sts2.Core.Models.Relics;
using MegaCrit.Sts2.Core.Rooms;
using MegaCrit.Sts2.Core.ValueProps;

namespace MegaCrit.Sts2.Core.Entities.Powers
{
    public enum PowerType { Buff, Debuff }
    public enum PowerStackType { Counter, Single }
}

namespace MegaCrit.Sts2.Core.Entities.Potions
{
    public enum PotionRarity { Common, Uncommon, Rare }
    public enum PotionUsage { CombatOnly, AnyTime }
}

namespace MegaCrit.Sts2.Core.Entities.Relics
{
    public enum RelicRarity { Starter, Common, Uncommon, Rare, Shop, Ancient, Event, Token }
}

namespace MegaCrit.Sts2.Core.Models.Cards
{
    public class Strike() : CardModel(1, CardType.Attack, CardRarity.Basic, TargetType.AnyEnemy)
    {
        protected internal override IEnumerable<Localization.DynamicVars.DynamicVar> CanonicalVars => [new Localization.DynamicVars.DamageVar(6, ValueProp.Move)];

        protected override Task OnPlay(PlayerChoiceContext choiceContext, CardPlay play) =>
            DamageCmd.Attack(DynamicVars.Damage.BaseValue).FromCard(this, play).Targeting(play.Target!).Execute(choiceContext);

        protected override void OnUpgrade() => DynamicVars.Damage.UpgradeValueBy(3);
    }

    public class Defend() : CardModel(1, CardType.Skill, CardRarity.Basic, TargetType.Self)
    {
        protected override Task OnPlay(PlayerChoiceContext choiceContext, CardPlay play) =>
            CreatureCmd.GainBlock(Owner.Creature, 5 + CurrentUpgradeLevel * 3, ValueProp.Move, play, false);
    }

    /// An attack that leaves its target Vulnerable.
    public class Bash() : CardModel(2, CardType.Attack, CardRarity.Common, TargetType.AnyEnemy)
    {
        protected override async Task OnPlay(PlayerChoiceContext choiceContext, CardPlay play)
        {
            await DamageCmd.Attack(8).FromCard(this, play).Targeting(play.Target!).Execute(choiceContext);
            await PowerCmd.Apply<VulnerablePower>(choiceContext, play.Target!, 2, Owner.Creature, this);
        }
    }

    /// Block and two cards.
    public class Backflip() : CardModel(1, CardType.Skill, CardRarity.Common, TargetType.Self)
    {
        protected override async Task OnPlay(PlayerChoiceContext choiceContext, CardPlay play)
        {
            await CreatureCmd.GainBlock(Owner.Creature, 5, ValueProp.Move, play, false);
            await CardPileCmd.Draw(choiceContext, 2, Owner);
        }
    }

    public class Zap() : CardModel(1, CardType.Skill, CardRarity.Common, TargetType.Self)
    {
        protected override Task OnPlay(PlayerChoiceContext choiceContext, CardPlay play) =>
            OrbCmd.Channel(choiceContext, ModelDb.Get<LightningOrb>().ToMutable(), Owner);
    }

    /// Passed around the table: a free skill that draws a card and exhausts.
    public class TheBall() : CardModel(0, CardType.Skill, CardRarity.Token, TargetType.Self)
    {
        public override IEnumerable<CardKeyword> CanonicalKeywords => [CardKeyword.Exhaust];
        protected override Task OnPlay(PlayerChoiceContext choiceContext, CardPlay play) => CardPileCmd.Draw(choiceContext, 1, Owner);
    }

    public class Omnislice() : CardModel(0, CardType.Attack, CardRarity.Rare, TargetType.AllEnemies)
    {
        protected override Task OnPlay(PlayerChoiceContext choiceContext, CardPlay play) =>
            DamageCmd.Attack(8).FromCard(this, play).TargetingAllOpponents(Owner.Creature.CombatState!).Execute(choiceContext);
    }

    public class AscendersBane() : CardModel(-1, CardType.Curse, CardRarity.Curse, TargetType.None)
    {
        public override IEnumerable<CardKeyword> CanonicalKeywords => [CardKeyword.Unplayable];
        public override int MaxUpgradeLevel => 0;
    }

    /// The empty card.
    public class Void() : CardModel(-1, CardType.Status, CardRarity.Status, TargetType.None)
    {
        public override IEnumerable<CardKeyword> CanonicalKeywords => [CardKeyword.Unplayable];
    }
}

namespace MegaCrit.Sts2.Core.Models.Powers
{
    public class StrengthPower : PowerModel
    {
        protected internal override bool AllowsNegative => true;
        protected internal override decimal StrengthChange => Amount;
    }

    public class DexterityPower : PowerModel
    {
        protected internal override bool AllowsNegative => true;
        protected internal override decimal DexterityChange => Amount;
    }

    /// Each hit deals at most 1.
    public class IntangiblePower : PowerModel
    {
        protected internal override bool CountsDownWithTurns => true;
    }

    /// Attacks deal a quarter less.
    public class WeakPower : PowerModel
    {
        public override Entities.Powers.PowerType Type => Entities.Powers.PowerType.Debuff;
        protected internal override bool CountsDownWithTurns => true;
    }

    /// Attacks on it deal half again.
    public class VulnerablePower : PowerModel
    {
        public override Entities.Powers.PowerType Type => Entities.Powers.PowerType.Debuff;
        protected internal override bool CountsDownWithTurns => true;
    }

    /// Its death doesn't count as a kill.
    public class MinionPower : PowerModel
    {
        public override bool ShouldOwnerDeathTriggerFatal() => false;
    }

    /// Strength or Dexterity for this turn: gained when positive, lost when not.
    public abstract class TemporaryStatPower : PowerModel
    {
        protected virtual bool IsPositive => true;
        protected decimal Signed => IsPositive ? Amount : -Amount;
        protected internal override bool EndsWithTurn => true;
        public override Entities.Powers.PowerType Type => IsPositive ? Entities.Powers.PowerType.Buff : Entities.Powers.PowerType.Debuff;
    }

    public class TemporaryStrengthPower : TemporaryStatPower
    {
        protected internal override decimal StrengthChange => Signed;
    }

    public class TemporaryDexterityPower : TemporaryStatPower
    {
        protected internal override decimal DexterityChange => Signed;
    }
}

namespace MegaCrit.Sts2.Core.Models.Relics
{
    public class IronRing : RelicModel { public override RelicRarity Rarity => RelicRarity.Common; }
    public class OldCoin : RelicModel { public override RelicRarity Rarity => RelicRarity.Uncommon; }
    public class Lantern : RelicModel { public override RelicRarity Rarity => RelicRarity.Rare; }
    public class Pendant : RelicModel { public override RelicRarity Rarity => RelicRarity.Common; }
    public class Compass : RelicModel { public override RelicRarity Rarity => RelicRarity.Uncommon; }
}

namespace MegaCrit.Sts2.Core.Models.Orbs
{
    /// Evoked, it strikes the first enemy for 8.
    public class LightningOrb : OrbModel
    {
        public override async Task Evoke(PlayerChoiceContext choiceContext, Player owner)
        {
            if (owner.Creature.CombatState?.HittableEnemies.FirstOrDefault() is { } enemy)
                await CreatureCmd.Damage(choiceContext, enemy, 8, ValueProp.Unpowered, owner.Creature);
        }
    }
}

namespace MegaCrit.Sts2.Core.Models.Monsters
{
    public class Mite : MonsterModel
    {
        public override int MinInitialHp => 18;
        public override int MaxInitialHp => 22;
        protected override int AttackDamage => 3;
    }

    public class Colossus : MonsterModel
    {
        public override int MinInitialHp => 150;
        protected override int AttackDamage => 12;
    }
}

namespace MegaCrit.Sts2.Core.Models.Encounters
{
    public class MiteTrio() : EncounterModel(RoomType.Monster)
    {
        public override IEnumerable<MonsterModel> AllPossibleMonsters => [ModelDb.Monster<Mite>()];
        protected override IReadOnlyList<(MonsterModel, string?)> GenerateMonsters() =>
            [.. Enumerable.Range(0, 3).Select(_ => ((MonsterModel)ModelDb.Monster<Mite>().ToMutable(), (string?)null))];
    }

    /// One of an act's own bosses, named by its act's data.
    public class GameBoss(string entry) : EncounterModel(entry, RoomType.Boss)
    {
        public override IEnumerable<MonsterModel> AllPossibleMonsters => [ModelDb.Monster<Colossus>()];
        protected override IReadOnlyList<(MonsterModel, string?)> GenerateMonsters() => [(ModelDb.Monster<Colossus>().ToMutable(), null)];
    }
}

namespace MegaCrit.Sts2.Core.Models.Ancients
{
    public class Elder : AncientEventModel
    {
        protected internal override IEnumerable<RelicModel> OfferPool => [ModelDb.Relic<IronRing>(), ModelDb.Relic<OldCoin>(), ModelDb.Relic<Lantern>()];
    }

    public class Seer : Elder;
}

namespace MegaCrit.Sts2.Core.Models.Acts
{
    public class Overgrowth : ActModel
    {
        public override int Index => 0;
        protected internal override IEnumerable<string> BossEntries => ["OVERGROWTH_BOSS_A", "OVERGROWTH_BOSS_B", "OVERGROWTH_BOSS_C", "OVERGROWTH_BOSS_D"];
        protected override IEnumerable<Type> Ancients => [typeof(Elder), typeof(Seer)];

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override IEnumerable<AncientEventModel> GetUnlockedAncients() => UnlockedAncients();
    }

    public class Underdocks : ActModel
    {
        public override int Index => 0;
        protected internal override IEnumerable<string> BossEntries => ["UNDERDOCKS_BOSS_A", "UNDERDOCKS_BOSS_B", "UNDERDOCKS_BOSS_C", "UNDERDOCKS_BOSS_D"];
        protected override IEnumerable<Type> Ancients => [typeof(Elder), typeof(Seer)];

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override IEnumerable<AncientEventModel> GetUnlockedAncients() => UnlockedAncients();
    }

    public class Hive : ActModel
    {
        public override int Index => 1;
        protected internal override IEnumerable<string> BossEntries => ["HIVE_BOSS_A", "HIVE_BOSS_B", "HIVE_BOSS_C", "HIVE_BOSS_D"];
        protected override IEnumerable<Type> Ancients => [typeof(Seer)];
    }

    public class Summit : ActModel
    {
        public override int Index => 2;
        protected internal override IEnumerable<string> BossEntries => ["SUMMIT_BOSS_A", "SUMMIT_BOSS_B", "SUMMIT_BOSS_C", "SUMMIT_BOSS_D"];
        protected override IEnumerable<Type> Ancients => [typeof(Elder)];
    }
}

namespace MegaCrit.Sts2.Core.Models.CardPools
{
    /// <summary>
    /// Each card pool here lists only a few cards, while the game's character and colorless pools
    /// hold their characters' whole card sets.
    /// </summary>
    public class IroncladCardPool : CardPoolModel
    {
        protected internal override IEnumerable<Type> GameModels => [typeof(Strike), typeof(Defend), typeof(Bash)];
    }

    public class SilentCardPool : CardPoolModel
    {
        protected internal override IEnumerable<Type> GameModels => [typeof(Backflip)];
    }

    public class DefectCardPool : CardPoolModel
    {
        protected internal override IEnumerable<Type> GameModels => [typeof(Zap)];
    }

    public class ColorlessCardPool : CardPoolModel
    {
        protected internal override IEnumerable<Type> GameModels => [typeof(TheBall), typeof(Omnislice)];
    }

    public class CurseCardPool : CardPoolModel
    {
        protected internal override IEnumerable<Type> GameModels => [typeof(AscendersBane)];
    }
}

namespace MegaCrit.Sts2.Core.Models.RelicPools
{
    public class SharedRelicPool : RelicPoolModel
    {
        protected internal override IEnumerable<Type> GameModels => [typeof(IronRing), typeof(OldCoin), typeof(Lantern), typeof(Pendant), typeof(Compass)];
    }
}

namespace MegaCrit.Sts2.Core.Models.PotionPools
{
    /// <summary>
    /// This potion pool holds no potions, unlike the game's shared pool.
    /// </summary>
    public class SharedPotionPool : PotionPoolModel;
}

namespace MegaCrit.Sts2.Core.Models.Characters
{
    public class Ironclad : CharacterModel
    {
        public override int StartingHp => 80;
        public override CardPoolModel CardPool => ModelDb.Get<IroncladCardPool>();
        public override IEnumerable<Type> StartingDeck => [.. Enumerable.Repeat(typeof(Strike), 5), .. Enumerable.Repeat(typeof(Defend), 4), typeof(Bash)];
    }

    public class Silent : CharacterModel
    {
        public override int StartingHp => 70;
        public override CardPoolModel CardPool => ModelDb.Get<SilentCardPool>();
        public override IEnumerable<Type> StartingDeck => [.. Enumerable.Repeat(typeof(Strike), 5), .. Enumerable.Repeat(typeof(Defend), 5)];
    }

    public class Defect : CharacterModel
    {
        public override int StartingHp => 75;
        public override CardPoolModel CardPool => ModelDb.Get<DefectCardPool>();
        public override IEnumerable<Type> StartingDeck => [.. Enumerable.Repeat(typeof(Strike), 4), .. Enumerable.Repeat(typeof(Defend), 4), typeof(Zap)];
    }
}
