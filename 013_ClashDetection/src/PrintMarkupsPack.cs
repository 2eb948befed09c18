/*
 * Vector pack that turns one marker into print markups at a fixed position and pin size. Stamps
 * get stamp markups with the stamp's color and ABR; other markers get regular markups flagged by
 * clashes and 3D origin.
 */
using System.Collections.Generic;
using markup;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;

public class PrintMarkupsPack : IVectorPack
{
	private readonly vim.Marker data;
	private readonly Vector2 pos;
	private readonly int pinSizeInPts;
	private List<VectorDocumentProcessor.MarkupData> validatedMarkups;

	public PrintMarkupsPack(vim.Marker data, Vector2 pos, int pinSizeInPts)
	{
		this.data = data;
		this.pos = pos;
		this.pinSizeInPts = pinSizeInPts;
	}
	
	List<VectorDocumentProcessor.MarkupData> IVectorPack.UnpackVector(Vector2 sheetSize)
	{
		// Markups are built on the first call and cached. Later calls return that list regardless
		// of the sheetSize passed.
		if (validatedMarkups == null)
		{
			var param = new StampsHelper.PrintIssueToPdfParams()
			{
				inputPos = pos,
				sheetSize = sheetSize,
				pinSize = pinSizeInPts,
				status = data.Status,
				idText = MarkersHelper.GetIdString(data),
				urlString = MarkersHelper.GetURLString(data)
			};

			if (StampsHelper.IsStamp(data))
			{
				validatedMarkups =StampsHelper.CreateStampPrintMarkups
				(
					param,
					StampsHelper.GetStampEnumColor(data),
					StampsHelper.GetABR(data)
				);
			}
			else
			{
				bool hasClashes = MarkersHelper.HasClashes(data);
			
				bool is3dMarker = MarkersHelper.IsMarkerCreatedOn3d(data);
			
			
				validatedMarkups =StampsHelper.CreateRegularPrintMarkups
				(
					param,
					hasClashes,
					is3dMarker
				);
			}
		}
		return validatedMarkups;
	}
}
