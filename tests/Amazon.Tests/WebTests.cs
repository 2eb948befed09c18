using System.Collections.Generic;
using System.IO;
using System.Text;
using amazon.lib;
using Xunit;

namespace Amazon.Tests
{
    /// <summary>
    /// The product API client: method URLs, the form body and the reply envelope
    /// {"code", "message", "data"}.
    /// </summary>
    public class WebTests
    {
        [Fact]
        public void MethodUrlsUseTheConfiguredServer()
        {
            var saved = Web.EvvirelDomain;
            try
            {
                Web.EvvirelDomain = "http://127.0.0.1:9000";
                Assert.Equal("http://127.0.0.1:9000/", Web.EvvirelDomain);
                Assert.Equal("http://127.0.0.1:9000/api/v2/projectGetList", Web.MakeRequestString(Web.Methods.projectGetList));
            }
            finally
            {
                Web.EvvirelDomain = saved;
            }
        }

        [Fact]
        public void KeyValuePairsBecomeAnUrlEncodedForm()
        {
            var body = Web.MakeContentString(new[] { Web.PROJECT_ID_TAG, "b-1", "title", "A & B" });
            Assert.Equal("project_id=b-1&title=A%20%26%20B", body);
        }

        [Fact]
        public void EnvelopeGivesResultAndData()
        {
            ResultInfo resInfo;
            var data = Web.ParseServerRespond("u", "application/json", "{\"code\":0,\"data\":{\"pages\":2,\"data\":[{\"id\":\"b-1\"}]}}", out resInfo);
            Assert.True(resInfo.IsOk);
            Assert.Equal(2, (int)data["pages"]);
            Assert.Equal("b-1", (string)data["data"][0]["id"]);

            Web.ParseServerRespond("u", "application/json", "{\"code\":403,\"message\":\"no access\"}", out resInfo);
            Assert.Equal(Result.PermissionDenied, resInfo.res);
            Assert.Equal("no access", resInfo.info);

            Web.ParseServerRespond("u", "text/html", "<html>", out resInfo);
            Assert.Equal(Result.RESPOSE_FORMAT_ERROR, resInfo.res);
        }

        [Fact]
        public void ServerCodesMapToResults()
        {
            Assert.Equal(Result.Ok, Web.convertResult(0));
            Assert.Equal(Result.NotFound, Web.convertResult(404));
            Assert.Equal(Result.CLOUD_RESPONSE_502, Web.convertResult(502));
            Assert.Equal(Result.Error, Web.convertResult(12345));
        }

        [Fact]
        public void MultipartBodyHoldsFieldsAndFiles()
        {
            var items = new List<Web.MultipartFormDataItem>
            {
                new Web.MultipartFormDataItem { name = "preview", filename = "s1.png", content_type = "image/png", content = new byte[] { 1, 2, 3 } },
            };
            using (var ms = new MemoryStream())
            {
                var contentType = Web.FillUploadStream(items, "project_id=b-1", ms, null);
                var boundary = contentType.Substring(contentType.IndexOf("boundary=") + 9);
                var text = Encoding.UTF8.GetString(ms.ToArray());
                Assert.StartsWith("multipart/form-data; boundary=", contentType);
                Assert.Contains("name=\"project_id\"\r\n\r\nb-1\r\n", text);
                Assert.Contains("name=\"preview\"; filename=\"s1.png\"\r\nContent-Type: image/png", text);
                Assert.EndsWith("--" + boundary + "--\r\n", text);
            }
        }

        [Fact]
        public void LoggedUrlsLoseTheirQuery()
        {
            Assert.Equal("https://h/x", Web.trimSignature("https://h/x?X-Amz-Signature=abc"));
            Assert.Equal("abc...", Web.clampForShowRequest("abcdef", 3));
        }
    }
}
