using System.Collections.Generic;

namespace NmsLiveTrainer
{
    /// <summary>
    /// Adds one each of the selected catalogue items to a character's cargo. Previews are checked
    /// on a copied save; Apply installs only the previewed plan.
    /// </summary>
    public interface IContentKitService
    {
        IList<ContentKitItem> Items { get; }
        IList<ContentKitCharacter> InspectCharacters();
        ContentKitPreview Preview(ContentKitCharacter character, ContentKitInventory inventory, IList<string> selectedIds);
        ContentKitResult Apply(ContentKitPreview preview);
    }

    /// <summary>
    /// Learns the three gravitational building recipes; the preview is applied through
    /// IContentKitService.Apply.
    /// </summary>
    public interface IContentRecipeService
    {
        ContentKitPreview PreviewRecipes(ContentKitCharacter character);
    }

    /// <summary>
    /// Enables the Larva Tank character special; the preview is applied through
    /// IContentKitService.Apply.
    /// </summary>
    public interface IContentCharacterCosmeticService
    {
        ContentKitPreview PreviewLarvaTank(ContentKitCharacter character);
    }

    /// <summary>
    /// Clones an owned Multi-Tool as a Larva Cannon into a vacant slot.
    /// </summary>
    public interface IContentWeaponService
    {
        IList<ContentToolTemplate> GetWeaponTemplates(ContentKitCharacter character);
        ContentKitPreview PreviewLarvaCannon(ContentKitCharacter character, ContentToolTemplate template);
        ContentKitResult Apply(ContentKitPreview preview);
    }
}
