/*
 * Maps a nullable positioning type to the label shown for a coordinate system. A missing value
 * gives an empty string, and types without their own text entry fall back to the enum member's
 * name.
 */
using aux;

using UnityEngine;

public static class PositioningLocalization
{
    public static string GetPositioningLocalizedString(RefNullable<vim.PositioningType> type) {

        if(type == null) {
            return string.Empty;
        }

        switch ( type.Value ) {
            case vim.PositioningType.Project_origin:
                return UserText.Transform_CoordinateSystem_ProjectOrigin;
            case vim.PositioningType.Project_basePoint:
                return UserText.Transform_CoordinateSystem_ProjectBasePoint;
            case vim.PositioningType.BySharedCoordinates:
                return UserText.Transform_CoordinateSystem_BySharedCoordinates;
            case vim.PositioningType.BasePoint:
                return UserText.Transform_CoordinateSystem_BasePoint;
            case vim.PositioningType.UserOrigin:
                return UserText.Transform_CoordinateSystem_UserOrigin;
            case vim.PositioningType.SurveyPoint:
                return UserText.Transform_CoordinateSystem_SurveyPoint;
            case vim.PositioningType.SiteLocation:
                return UserText.Transform_CoordinateSystem_SiteLocation;
            default:
                // Members without a case, Custom among them, show as their raw enum name, so an
                // added type still gets a label without a new text entry.
                return type.Value.ToString();
        }
    }
}
