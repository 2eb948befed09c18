/*
 * Gathers what one opening of the markup editor needs: create or edit mode, the finish and cancel
 * callbacks, positioning and screenshot options, a title and an optional issue wrapper. A caller
 * builds it with the constructor and then fills in the sheet part, the texture part, or both.
 * Those setters are the only outside way to write the sheet and texture properties. Packed markups
 * are unpacked when set, with the sheet extents or the texture's pixel size as the Unpack
 * argument.
 */
using System;
using System.Collections.Generic;
using vim;
using static ralveto.Project;
using aux;
using UnityEngine;
using fts;
using issue;

namespace markup.create
{
    using Marker = vim.Marker;
    using Vector2 = UnityEngine.Vector2;
    public class OpenData
    {
        /// <summary>
        /// Values start at 1, so default(Mode), which is 0, matches neither member.
        /// </summary>
        public enum Mode
        {
            eCREATION = 1,
            eEDIT = 2,
        }

        public enum PositionMode
        {
            Mode2D = 0,
            Mode3D = 1
        }

        public Mode editMode;
        public Action<ReturnData> finishHandler;
        public Action cancelHandler;
        public bool enterSetPositionMode;
        /// <summary>
        /// Nullable and null by default, which is distinct from both PositionMode values.
        /// </summary>
        public PositionMode? enabledPositioning = null;
        public bool allowTakeSceneScreenshot;
        public string title;
        public IssueObject issueWrapper;
        public bool setIssueViewOnOpenScene;

        public ISheetView sheetView
        {
            get;
            private set;
        }

        public Sheet sheetDocument
        {
            get;
            private set;
        }

        public IGestureHandler sheetGestureHandler
        {
            get;
            private set;
        }

        public IZoomButtonsHandler sheetZoomHandler
        {
            get;
            private set;
        }

        public List<IRawData> sheetMarkups
        {
            get;
            private set;
        }

        public TextureInfo? texture
        {
            get;
            private set;
        }

        public List<IRawData> textureMarkups
        {
            get;
            private set;
        }

        public ImageGestureHandler.ImgProps textureViewPos
        {
            get;
            private set;
        }

        public bool cropMode
        {
            get;
            private set;
        }

        public bool ApplyIsotateState { get; set; }

        /// <summary>
        /// Missing handlers only log an error; construction still completes and the null is stored.
        /// </summary>
        public OpenData(Mode editMode, Action<ReturnData> finishHandler, Action cancelHandler)
        {
            this.editMode = editMode;
            this.finishHandler = finishHandler;
            this.cancelHandler = cancelHandler;

            if (finishHandler == null || cancelHandler == null)
            {
                Debug.LogError("handler can not be null, at least they should close the view");
            }
        }

        /// <summary>
        /// Unpacks the pack with sheetView.SheetExtents, so sheetView must be non-null whenever a
        /// pack is passed. Without a pack the markup list stays null. It then delegates to the list
        /// overload.
        /// </summary>
        public void SetSheetPart(ISheetView sheetView, Sheet sheetDocument, IGestureHandler sheetGestureHandler, 
            IZoomButtonsHandler sheetZoomHandler, IMarkupsPack markupsPack = null)
        {
            List<IRawData> markups = null;
            if (markupsPack != null)
            {
                markups = markupsPack.Unpack(sheetView.SheetExtents);
            }
            SetSheetPart(sheetView, sheetDocument, sheetGestureHandler, sheetZoomHandler, markups);
        }

        /// <summary>
        /// Overwrites all five sheet properties on each call; a null list replaces any earlier
        /// markups.
        /// </summary>
        public void SetSheetPart(ISheetView sheetView, Sheet sheetDocument, IGestureHandler sheetGestureHandler, 
            IZoomButtonsHandler sheetZoomHandler, List<IRawData> markups = null)
        {
            this.sheetView = sheetView;
            this.sheetDocument = sheetDocument;
            this.sheetGestureHandler = sheetGestureHandler;
            this.sheetZoomHandler = sheetZoomHandler;
            this.sheetMarkups = markups;
        }

        /// <summary>
        /// Uses the texture's width and height as the Unpack size, so textureInfo.texture must be
        /// set when a pack is given. Without a pack textureMarkups becomes null. Each call replaces
        /// the texture, view position and crop flag.
        /// </summary>
        public void SetTexturePart(TextureInfo textureInfo, IMarkupsPack markupsPack = null, 
            ImageGestureHandler.ImgProps textureViewPos = null, bool cropMode = false)
        {
            this.texture = textureInfo;
            this.textureViewPos = textureViewPos;
            this.cropMode = cropMode;
            if(markupsPack != null)
            {
                Vector2 textureImgRealSize = new Vector2(textureInfo.texture.width, textureInfo.texture.height);
                textureMarkups = markupsPack.Unpack(textureImgRealSize);
            }
            else
            {
                textureMarkups = null;
            }
        }

        /// <summary>
        /// Pairs a marker component with a separate Marker instance. When none is passed, the
        /// constructor takes issue.data, so GetData returns whatever the component held at
        /// construction.
        /// </summary>
        public class IssueObject
        {
            //wrapper object for issue
            public MarkerComponent issue { get; private set; }
            /// <summary>
            /// data is used for saving data, to not modify issue continuously
            /// </summary>
            private Marker data { get; set; }

            public IssueObject(MarkerComponent issue, Marker data)
            {
                this.issue = issue;
                if (data != null)
                {
                    this.data = data;
                }
                else
                {
                    this.data = issue.data;
                }
            }

            /// <summary>
            /// Compares only the wrapped component with ==, not the Marker data.
            /// </summary>
            public bool IsSame(MarkerComponent issue)
            {
                return this.issue == issue;
            }

            public Marker GetData()
            {
                return data;
            }
        }
    }
}
