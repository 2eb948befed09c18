/*
 * Inputs for the sheet placement flow: the sheet document, its size and the viewport's UV
 * rectangle. Manager skips the flow when the document is null.
 */
using UnityEngine;
using ralveto;

namespace section
{
    public struct SheetEditInput
    {
        public Project.Sheet sheetDoc { get; private set; }
        public Vector2 size { get; private set; }
        public Rect portUV { get; private set; }

        public SheetEditInput(Project.Sheet sheetDocument, Vector2 sheetSize, Rect portsUV)
        {
            sheetDoc = sheetDocument;
            size = sheetSize;
            portUV = portsUV;
        }
    }
}
