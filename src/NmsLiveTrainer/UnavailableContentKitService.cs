using System;
using System.Collections.Generic;
using System.IO;

namespace NmsLiveTrainer
{
    /// <summary>
    /// The Add items window's service when the verified one cannot be built: ContentKitService
    /// reads its pinned item catalogue in its constructor, so without the reviewed package the
    /// window would not open. This one lists no items and every action reports why.
    /// </summary>
    internal sealed class UnavailableContentKitService : IContentKitService
    {
        private readonly string reason;

        internal UnavailableContentKitService(string reason)
        {
            this.reason = reason;
        }

        /// <summary>
        /// The verified service for the application folder, or this one carrying the reason it
        /// could not be built.
        /// </summary>
        internal static IContentKitService Open(string appDirectory)
        {
            try
            {
                return new ContentKitService(appDirectory);
            }
            catch (Exception exception) when (exception is IOException || exception is InvalidDataException ||
                exception is InvalidOperationException || exception is ArgumentException || exception is UnauthorizedAccessException)
            {
                return new UnavailableContentKitService("Adding items is unavailable: " + exception.Message);
            }
        }

        public IList<ContentKitItem> Items
        {
            get { return new ContentKitItem[0]; }
        }

        public IList<ContentKitCharacter> InspectCharacters()
        {
            throw new InvalidOperationException(reason);
        }

        public ContentKitPreview Preview(ContentKitCharacter character, ContentKitInventory inventory, IList<string> selectedIds)
        {
            throw new InvalidOperationException(reason);
        }

        public ContentKitResult Apply(ContentKitPreview preview)
        {
            throw new InvalidOperationException(reason);
        }
    }
}
