/*
 * Bundles what a creation session returns: the issue template, an optional texture, the screenshot
 * texture, raw markups over the image and over the sheet, and an optional 3D issue position with
 * its changed flag. The constructor stores each argument as given; the lists are referenced, not
 * copied.
 */
using System.Collections.Generic;
using aux;
using ralveto;

namespace markup.create
{
    public class ReturnData
    {
        public NN<IssueTemplateData> createIssueTemplate;
        public issue.TextureInfo? texture;
        public aux.ITextureObject screenShotTexture;
        public List<IRawData> markupsOverImage;
        public List<IRawData> markupsOverSheet;
        public DataWithChange<UnityEngine.Vector3>? issuePosition3D;

        public ReturnData(NN<IssueTemplateData> createIssueTemplate, 
            issue.TextureInfo? texture, ITextureObject screenShotTexture, 
            List<IRawData> markupsOverImage, List<IRawData> markupsOverSheet,
            DataWithChange<UnityEngine.Vector3>? issuePosition3D)
        {
            this.createIssueTemplate = createIssueTemplate;
            this.texture = texture;
            this.screenShotTexture = screenShotTexture;
            this.markupsOverImage = markupsOverImage;
            this.markupsOverSheet = markupsOverSheet;
            this.issuePosition3D = issuePosition3D;
        }
    }

    
}
