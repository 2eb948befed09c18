/*
 * Carries the parameters of an image layer change: the optional new texture, image properties,
 * position history, an optional history action and a flag for keeping old image markups.
 */
using markup;
using static markup.create.MarkupsHistory;
using issue;
using UnityEngine;
namespace markup.create
{
    public struct ChangeImageLayerData
    {
        public TextureInfo? textureInfo;
        public ImageGestureHandler.ImgProps props;
        public Position3DChanged positionChangingHistory;
        public HistoryAction? historyAction;
        public bool keepOldImageMarkups;

        /// <summary>
        /// Only the texture is taken as an argument; every other field starts as null or false.
        /// </summary>
        public ChangeImageLayerData(TextureInfo? textureInfo)
        {
            this.textureInfo = textureInfo;
            props = null;
            keepOldImageMarkups = false;
            positionChangingHistory = null;
            historyAction = null;
        }
    }
}
