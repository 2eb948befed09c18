using System;
using DorviLin;

namespace Evvirel
{
    public partial class NavisToEvvirel
    {
        /// <summary>
        /// Answers whether the active document has a current selection.
        /// </summary>
        public void OnIsSelected(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            SLog.Write("OnIsSelected");
            bool selected = false;
            try
            {
                var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
                selected = doc != null && !doc.CurrentSelection.IsEmpty;
            }
            catch (Exception)
            {
            }
            answer(MsgArg.SerializeToBytes(new MsgArg() { asBool = new MsgArgBool() { val = selected } }));
        }

        /// <summary>
        /// Navisworks documents have no sheets to pick: the answer is an empty sheet list.
        /// </summary>
        public void OnSheets(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            SLog.Write("OnSheets");
            answer(vim.ExportSheetsDialog.SerializeToBytes(new vim.ExportSheetsDialog()));
        }
    }
}
