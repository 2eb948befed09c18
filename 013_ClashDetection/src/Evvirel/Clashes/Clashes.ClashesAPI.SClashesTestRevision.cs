/*
 * Reads and writes the revision part of a clash test in LitJson form. FromJson fills a
 * SClashesTestRevision in place through a ref receiver. Identity, number, state GUIDs and stats
 * come from keys read through the indexer. Author, timestamps and the customization and result
 * references are optional and go through the private helpers or TryGetValue. ToJson writes into a
 * writer owned by the caller, which lets SClashesTest.ToJson nest the revision under its revision
 * key, and it can embed customization and result bodies as Base64 content.
 */
using System;
using System.Globalization;
using LitJson;

using vim;
using static Evvirel.Clashes.ClashesAPI;

namespace Evvirel.Clashes
{
  public static class SClashesTestRevisionExtensions
  {
    /// <summary>
    /// Returns DateTime.MinValue when the key is missing, when the text fails to parse (the
    /// exception is swallowed), or when the date equals the SMarker.dateZero sentinel. Callers
    /// therefore never see a parse failure.
    /// </summary>
    private static DateTime DateTimeFromJson(JsonData json, string key)
    {
      var dt = DateTime.MinValue;
      if (json.TryGetValue(key, out string s))
        try
        {
          dt = System.DateTime.Parse(s, DateTimeFormatInfo.InvariantInfo);
          if (dt == SMarker.dateZero) dt = DateTime.MinValue;
        }
        catch { }
      return dt;
    }
    /// <summary>
    /// A missing key gives null instead of an exception, so these string fields may be null after
    /// FromJson.
    /// </summary>
    private static string StringFromJson(JsonData json, string key)
    {
      return json.TryGetValue(key, out string s) ? s : null;
    }

    public static void FromJson(this ref SClashesTestRevision testRevision, JsonData json)
    {
      // isRemoved is read as an integer, and any nonzero value means removed.
      testRevision.GUID = Utils.fromJson(json["uuid"]);
      testRevision.IsRemoved = json["isRemoved"].GetInt() != 0;
      testRevision.Number = json["number"].GetInt();

      testRevision.Autor = StringFromJson(json, "reporter");
      testRevision.Created = DateTimeFromJson(json, "createdAt");

      // The string is wrapped back into JsonData so that Utils.fromJson can parse it. When the key
      // is absent, the GUID keeps the value the struct already held, because nothing resets it.
      if (json.TryGetValue("customization", out string customizationGuid))
        testRevision.Customization_GUID = Utils.fromJson((JsonData)customizationGuid);
      if (json.TryGetValue("result", out string resultGuid))
        testRevision.Result_GUID = Utils.fromJson((JsonData)resultGuid);

      testRevision.CustomizationState_GUID = Utils.fromJson(json["customizationStateUUID"]);
      testRevision.CustomizationSelectionState_GUID = Utils.fromJson(json["customizationSelectionStateUUID"]);
      testRevision.CustomizationRuleState_GUID = Utils.fromJson(json["customizationRuleStateUUID"]);
      
      testRevision.ResultState_GUID = Utils.fromJson(json["resultStateUUID"]);
      testRevision.Result3dState_GUID = Utils.fromJson(json["result3dStateUUID"]);
      testRevision.ResultSelectionState_GUID = Utils.fromJson(json["resultSelectionStateUUID"]);
      testRevision.ResultRuleState_GUID = Utils.fromJson(json["resultRuleStateUUID"]);
      
      testRevision.LocalCreatedAt = DateTimeFromJson(json, "localCreatedAt");
      testRevision.LocalCreatedBy = StringFromJson(json, "localCreatedBy");
      testRevision.ClashDetectionAt = DateTimeFromJson(json, "clashDetectionAt");
      testRevision.ClashDetectionBy = StringFromJson(json, "clashDetectionBy");
      testRevision.SyncITAt = DateTimeFromJson(json, "syncITAt");
      testRevision.SyncITBy = StringFromJson(json, "syncITBy");

      // The stats object is parsed by its own FromJson, and the key is read through the indexer,
      // so it must be present.
      testRevision.Stat.FromJson(json["clashTestStats"]);

    }
    /// <summary>
    /// Writes exactly one object and leaves the writer open for the caller. The number, reporter
    /// and createdAt keys are read by FromJson but are not written here.
    /// </summary>
    public static void ToJson(this in SClashesTestRevision testRevision, JsonWriter w, ClashesTestCustomization Customization, ClashesTestResult Result)
    {
      w.WriteObjectStart();
      w.WritePropertyName("uuid");
      w.Write(testRevision.GUID.ToString());
      w.WritePropertyName("isRemoved");
      w.Write(testRevision.IsRemoved ? 1 : 0);

      // The customization entry appears only for a non-empty GUID. Its content is the Base64 text
      // of the body serialized by SClashesTestCustomization.SerializeToBytes, and it is added only
      // when a Customization object is passed, so passing null writes just the uuid.
      if (testRevision.Customization_GUID != Guid.Empty)
      {
        w.WritePropertyName("customization");
        w.WriteObjectStart();
        w.WritePropertyName("uuid");
        w.Write(testRevision.Customization_GUID.ToString());
        if (Customization != null)
        {
          w.WritePropertyName("content");
          w.Write(Convert.ToBase64String(SClashesTestCustomization.SerializeToBytes(Customization.body)));
        }
        w.WriteObjectEnd();
      }

      // Follows the same rule as customization, using SClashesTestResult serialization for the
      // content.
      if (testRevision.Result_GUID != Guid.Empty)
      {
        w.WritePropertyName("result");
        w.WriteObjectStart();
        w.WritePropertyName("uuid");
        w.Write(testRevision.Result_GUID.ToString());
        if (Result != null)
        {
          w.WritePropertyName("content");
          w.Write(Convert.ToBase64String(SClashesTestResult.SerializeToBytes(Result.body)));
        }
        w.WriteObjectEnd();
      }

      // State GUIDs are written unconditionally, whether or not they are empty.
      w.WritePropertyName("customizationStateUUID");
      w.Write(
        testRevision.CustomizationState_GUID.ToString());
      w.WritePropertyName("customizationSelectionStateUUID");
      w.Write(testRevision.CustomizationSelectionState_GUID.ToString());
      w.WritePropertyName("customizationRuleStateUUID");
      w.Write(testRevision.CustomizationRuleState_GUID.ToString());

      w.WritePropertyName("resultStateUUID");
      w.Write(testRevision.ResultState_GUID.ToString());
      w.WritePropertyName("result3dStateUUID");
      w.Write(testRevision.Result3dState_GUID.ToString());
      w.WritePropertyName("resultSelectionStateUUID");
      w.Write(testRevision.ResultSelectionState_GUID.ToString());
      w.WritePropertyName("resultRuleStateUUID");
      w.Write(testRevision.ResultRuleState_GUID.ToString());

      w.WritePropertyName("clashTestStats");
      testRevision.Stat.ToJson(w);

      // Dates use a fixed invariant pattern without fraction or time zone, so DateTime.MinValue
      // becomes 0001-01-01 00:00:00. Sub-second precision is lost when the value is read back
      // through DateTimeFromJson.
      w.WritePropertyName("localCreatedAt");
      LitJson.JsonMapper.ToJson(testRevision.LocalCreatedAt.ToString("yyyy-MM-dd HH:mm:ss", DateTimeFormatInfo.InvariantInfo), w);
      w.WritePropertyName("localCreatedBy");
      w.Write(testRevision.LocalCreatedBy);
      w.WritePropertyName("clashDetectionAt");
      LitJson.JsonMapper.ToJson(testRevision.ClashDetectionAt.ToString("yyyy-MM-dd HH:mm:ss", DateTimeFormatInfo.InvariantInfo), w);
      w.WritePropertyName("clashDetectionBy");
      w.Write(testRevision.ClashDetectionBy);
      w.WritePropertyName("syncITAt");
      LitJson.JsonMapper.ToJson(testRevision.SyncITAt.ToString("yyyy-MM-dd HH:mm:ss", DateTimeFormatInfo.InvariantInfo), w);
      w.WritePropertyName("syncITBy");
      w.Write(testRevision.SyncITBy);

      w.WriteObjectEnd();
    }
  }
}
