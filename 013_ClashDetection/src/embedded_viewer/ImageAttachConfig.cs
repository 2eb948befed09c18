/*
 * Pairs a marker attachment with a 360 flag. CreateSimple takes the flag from the attachment
 * comment's Is360, and the public constructor lets callers set it themselves.
 */
namespace embedded_viewer
{
    public struct ImageAttachConfig
    {
        public MarkerAttach attach { get; private set; }
        public bool as360 { get; private set; }

        private ImageAttachConfig(MarkerAttach imgInput)
        : this(imgInput, imgInput.comment.Is360)
        {

        }

        public ImageAttachConfig(MarkerAttach imgInput, bool as360)
        {
            this.attach = imgInput;
            this.as360 = as360;
        }

        public static ImageAttachConfig CreateSimple(MarkerAttach attach)
        {
            return new ImageAttachConfig(attach);
        }
    }
}
