/*
 * Builds a monster's sprite paths from its id and a named sprite state, creates its combat visuals
 * at a fixed scale, and changes the shown texture when the state changes. Setting SpriteState
 * stores the state and then looks up this monster's creature node in the current combat room.
 * CreateCustomVisuals reads the same stored state, so a state set before the visuals exist is used
 * when they are built.
 */
using BaseLib.Abstracts;
using BaseLib.Extensions;
using BaseLib.Utils;
using BaseLib.Utils.NodeFactories;
using Godot;
using WelteVik.WelteVikCode.Extensions;
using MegaCrit.Sts2.Core.Assets;
using MegaCrit.Sts2.Core.Nodes.Combat;
using MegaCrit.Sts2.Core.Nodes.Rooms;

namespace WelteVik.WelteVikCode.Monsters;

public abstract class WelteVikMonster : CustomMonsterModel
{
    private string? _spriteState;

    protected string AssetName => Id.Entry.RemovePrefix().ToLowerInvariant();

    /// The sprite state shown by default, the "main" state.
    protected abstract string DefaultSpriteState { get; }

    protected virtual IEnumerable<string> SpriteStates => [];

    protected virtual float VisualScale => 1f;

    public override string CustomVisualPath => SpritePath(DefaultSpriteState);

    /// <summary>
    /// The default state is listed first and duplicates are dropped: states idle, hurt, idle with
    /// default idle yield the paths for idle and hurt.
    /// </summary>
    public override IEnumerable<string> AssetPaths =>
        SpriteStates
            .Prepend(DefaultSpriteState)
            .Distinct()
            .Select(SpritePath);

    public override NCreatureVisuals? CreateCustomVisuals()
    {
        var visuals = NodeFactory<NCreatureVisuals>.CreateFromResource(
            SpritePath(_spriteState ?? DefaultSpriteState));

        visuals!.DefaultScale = VisualScale;
        visuals.Scale = Vector2.One * VisualScale;

        return visuals;
    }

    protected string SpriteState
    {
        get => _spriteState!;
        set
        {
            AssertMutable();
            _spriteState = value;

            SwapSprite();
        }
    }

    private string SpritePath(string state)
    {
        var path = $"{AssetName}/{state}.png".MonsterImagePath();
        // A missing file is only logged, and the path is still returned to the caller.
        if (!ResourceLoader.Exists(path))
        {
            MainFile.Logger.Info($"Missing monster sprite: {path}");
        }

        return path;
    }

    private void SwapSprite()
    {
        var creature = NCombatRoom.Instance?.CreatureNodes
            .FirstOrDefault(c => c.Entity.Monster == this);

        // If there is no combat room, no node for this monster, or the body is not a Sprite2D,
        // nothing changes on screen, but the stored state still applies when visuals are next
        // created.
        if (creature?.Visuals.GetCurrentBody() is Sprite2D sprite)
        {
            sprite.Texture =
                PreloadManager.Cache.GetTexture2D(SpritePath(_spriteState ?? DefaultSpriteState));
        }
    }
}
