/*
 * Converts the clash test statistics struct to and from JSON with LitJson. FromJson fills an
 * existing struct in place from an object's properties, and ToJson writes one JSON object with the
 * same property names. The two methods share fourteen integer counters for clashes, groups and
 * issue states, plus a result-state identifier stored under "resultStateUUID". A key renamed in
 * one method has to be renamed in the other, or values written by ToJson stop being read back.
 */
using LitJson;

namespace Evvirel.Clashes
{
    public static class SClashesTestStatExtensions
    {
        /// <summary>
        /// The struct is taken by ref, so the caller's own variable is overwritten field by field;
        /// every listed key is read, and no fallback is coded here for an absent one.
        /// </summary>
        public static void FromJson(this ref SClashesTestStat stat, JsonData json)
        {
            stat.ClashesNew = json["clashesNew"].GetInt();
            stat.ClashesClashing = json["clashesClashing"].GetInt();
            stat.ClashesResolved = json["clashesResolved"].GetInt();
            stat.GroupsNew = json["groupsNew"].GetInt();
            stat.GroupsClashing = json["groupsClashing"].GetInt();
            stat.GroupsResolved = json["groupsResolved"].GetInt();
            stat.GroupsReviewed = json["groupsReviewed"].GetInt();
            stat.Issue = json["issue"].GetInt();
            stat.NotIssue = json["notIssue"].GetInt();
            stat.IssueOpen = json["issueOpen"].GetInt();
            stat.IssueInprogress = json["issueInprogress"].GetInt();
            stat.IssueSolved = json["issueSolved"].GetInt();
            stat.IssueClosed = json["issueClosed"].GetInt();
            stat.IssueDeleted = json["issueDeleted"].GetInt();
            // The result state is stored as a UUID string, so it is parsed through Utils.fromJson
            // rather than GetInt.
            stat.ResultState = Utils.fromJson(json["resultStateUUID"]);
        }
        
        /// <summary>
        /// Takes the struct by read-only reference and emits one complete object between
        /// WriteObjectStart and WriteObjectEnd, so it can sit wherever the writer expects a value.
        /// </summary>
        public static void ToJson(this in SClashesTestStat stat, JsonWriter w)
        {
            w.WriteObjectStart();
            
            w.WritePropertyName("clashesNew");
            w.Write(stat.ClashesNew);
            
            w.WritePropertyName("clashesClashing");
            w.Write(stat.ClashesClashing);
            
            w.WritePropertyName("clashesResolved");
            w.Write(stat.ClashesResolved);
            
            w.WritePropertyName("groupsNew");
            w.Write(stat.GroupsNew);
            
            w.WritePropertyName("groupsClashing");
            w.Write(stat.GroupsClashing);
            
            w.WritePropertyName("groupsResolved");
            w.Write(stat.GroupsResolved);
            
            w.WritePropertyName("groupsReviewed");
            w.Write(stat.GroupsReviewed);
            
            w.WritePropertyName("issue");
            w.Write(stat.Issue);
            
            w.WritePropertyName("notIssue");
            w.Write(stat.NotIssue);
            
            w.WritePropertyName("issueOpen");
            w.Write(stat.IssueOpen);
            
            w.WritePropertyName("issueInprogress");
            w.Write(stat.IssueInprogress);
            
            w.WritePropertyName("issueSolved");
            w.Write(stat.IssueSolved);
            
            w.WritePropertyName("issueClosed");
            w.Write(stat.IssueClosed);
            
            w.WritePropertyName("issueDeleted");
            w.Write(stat.IssueDeleted);
            
            w.WritePropertyName("resultStateUUID");
            // Written in its string form under the same key that FromJson reads.
            w.Write(stat.ResultState.ToString());
            
            w.WriteObjectEnd();
        }
    }
}
