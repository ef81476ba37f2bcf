// Stand-in for BaseLib, the game's modding library: the Custom*Model bases, pools, saved fields and helpers that src uses.
using System.Collections;
using System.Runtime.CompilerServices;
using Godot;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Multiplayer.Serialization;
using MegaCrit.Sts2.Core.Random;
using MegaCrit.Sts2.Core.Rooms;
using BaseLib.Utils;

namespace BaseLib.Abstracts
{
    public interface ICustomPower;

    public abstract class CustomCardModel(int cost, CardType type, CardRarity rarity, TargetType target, bool autoAdd, bool hideInLibrary)
        : CardModel(cost, type, rarity, target)
    {
        public bool AutoAdd => autoAdd;
        public bool HideInLibrary => hideInLibrary;
        public virtual string? CustomPortraitPath => null;
        public virtual string PortraitPath => $"res://images/cards/{Id.Entry.ToLowerInvariant()}.png";
        public virtual string BetaPortraitPath => PortraitPath;
    }

    public abstract class CustomAncientModel(bool autoAdd, bool isShared) : AncientEventModel
    {
        public bool AutoAdd => autoAdd;
        public bool IsShared => isShared;
        public virtual string? CustomScenePath => null;
        public virtual string? CustomMapIconPath => null;
        public virtual string? CustomMapIconOutlinePath => null;
        public virtual string? CustomRunHistoryIconPath => null;
        public virtual string? CustomRunHistoryIconOutlinePath => null;
        protected abstract OptionPools MakeOptionPools { get; }

        /// The option that offers a copy of relic T.
        protected AncientOption AncientOption<T>() where T : RelicModel => new(ModelDb.Relic<T>());

        protected internal override IReadOnlyList<RelicModel> DrawOffer(Rng rng) =>
            [.. MakeOptionPools.Options.Draw(rng, 3).Select(o => o.Relic)];
    }

    public abstract class CustomEnchantmentModel : EnchantmentModel
    {
        protected virtual string? CustomIconPath => null;
    }

    public abstract class CustomEncounterModel(RoomType roomType, bool autoAdd) : EncounterModel(roomType)
    {
        public bool AutoAdd => autoAdd;
        public virtual string? CustomBgm => null;
    }

    public abstract class CustomEventModel(bool autoAdd) : EventModel
    {
        public bool AutoAdd => autoAdd;
        public virtual string? CustomInitialPortraitPath => null;
        public virtual string? CustomBackgroundScenePath => null;
    }

    public abstract class CustomMonsterModel : MonsterModel
    {
        public virtual string? CustomVisualPath => null;
    }

    public abstract class CustomPotionModel : PotionModel
    {
        public virtual string? CustomPackedImagePath => null;
        public virtual string? CustomPackedOutlinePath => null;
    }

    public abstract class CustomPowerModel : PowerModel
    {
        public virtual string? CustomPackedIconPath => null;
        public virtual string? CustomBigIconPath => null;
    }

    public abstract class CustomRelicModel(bool autoAdd) : RelicModel
    {
        public bool AutoAdd => autoAdd;
    }
}

namespace BaseLib.Extensions
{
    public static class StringHelpers
    {
        /// Drops everything up to the first '-': "WELTEVIK-JOHNNYS_AXE" becomes "JOHNNYS_AXE".
        public static string RemovePrefix(this string s) => s[(s.IndexOf('-') + 1)..];
    }
}

namespace BaseLib.Utils
{
    /// Puts a mod model into the named pool when the mod is loaded.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class PoolAttribute(Type poolType) : Attribute
    {
        public Type PoolType => poolType;
    }

    public class AncientOption(RelicModel relic)
    {
        public RelicModel Relic => relic;
    }

    public class OptionPools(WeightedList<AncientOption> options)
    {
        public WeightedList<AncientOption> Options => options;
    }

    public class WeightedList<T> : IEnumerable<T>
    {
        private readonly List<(T item, double weight)> _items = [];
        public void Add(T item, double weight = 1) => _items.Add((item, weight));
        public IEnumerator<T> GetEnumerator() => _items.Select(i => i.item).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// Draws count distinct items, each by weight among those left.
        public List<T> Draw(Rng rng, int count)
        {
            var left = _items.ToList();
            List<T> drawn = [];
            while (drawn.Count < count && left.Count > 0)
            {
                var roll = rng.NextDouble() * left.Sum(i => i.weight);
                var index = 0;
                while (index < left.Count - 1 && (roll -= left[index].weight) >= 0) index++;
                drawn.Add(left[index].item);
                left.RemoveAt(index);
            }
            return drawn;
        }
    }

    /// BaseLib's dynamic background: the given scene with one path drawn from each layer.
    public class CustomBackgroundAssets(string scenePath, IEnumerable<IEnumerable<string>> layers, IEnumerable<string> extra, Rng rng)
        : BackgroundAssets(scenePath, [.. layers.Select(l => rng.NextItem(l)!), .. extra]);

    public interface ISavedSpireField
    {
        string Key { get; }
        string? Save(object owner);
        void Load(object owner, string data);
    }

    /// A value kept per owner and written with the run's save.
    public class SavedSpireField<TOwner, TValue> : ISavedSpireField where TOwner : class
    {
        private readonly ConditionalWeakTable<TOwner, StrongBox<TValue?>> _values = new();
        private readonly Func<TValue?> _defaultValue;

        public SavedSpireField(Func<TValue?> defaultValue, string key)
        {
            _defaultValue = defaultValue;
            Key = key;
            SavedSpireFields.All.Add(this);
        }

        public string Key { get; }
        public Action<TValue?, PacketWriter>? Serializer { get; init; }
        public Func<PacketReader, TValue?>? Deserializer { get; init; }

        public TValue? this[TOwner owner]
        {
            get => _values.TryGetValue(owner, out var box) ? box.Value : _defaultValue();
            set => _values.AddOrUpdate(owner, new StrongBox<TValue?>(value));
        }

        public string? Save(object owner)
        {
            if (owner is not TOwner o || Serializer == null || !_values.TryGetValue(o, out var box)) return null;
            var writer = new PacketWriter();
            Serializer(box.Value, writer);
            return writer.ToBase64();
        }

        public void Load(object owner, string data)
        {
            if (owner is TOwner o && Deserializer != null) this[o] = Deserializer(new PacketReader(data));
        }
    }

    public static class SavedSpireFields
    {
        public static readonly List<ISavedSpireField> All = [];
    }
}

namespace BaseLib.Utils.NodeFactories
{
    public static class NodeFactory<T> where T : Node, new()
    {
        /// Builds a T whose body is a sprite of the image at path; null when there is no such image.
        public static T? CreateFromResource(string path)
        {
            if (!ResourceLoader.Exists(path)) return null;
            var node = new T();
            node.AddChild(new Sprite2D { Name = "Body", Texture = ResourceLoader.Load<Texture2D>(path) });
            return node;
        }
    }
}
