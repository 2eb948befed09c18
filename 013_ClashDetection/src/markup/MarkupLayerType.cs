/*
 * Markup layer target, sheet or image; SHEET is 0 and the default.
 */
namespace markup {
    public enum MarkupLayerType {
        SHEET,
        IMAGE
    }
}
