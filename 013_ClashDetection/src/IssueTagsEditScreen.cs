// New in the build: the view of IssueTagsEditScreenLogic, in its plainest form (the tags of the project as a
// text, the tag to act on and the new name or merge target typed in, one button for each operation).
using System.Collections.Generic;
using System.Linq;
using aux;
using UnityEngine;
using UnityEngine.UI;

public class IssueTagsEditScreen : MonoBehaviour
{
    [SerializeField] Canvas canvas;
    [SerializeField] Text tagsText;
    [SerializeField] InputField tagField;
    [SerializeField] InputField newNameField;
    [SerializeField] Button createButton;
    [SerializeField] Button renameButton;
    [SerializeField] Button removeButton;
    [SerializeField] Button closeButton;

    IssueTagsEditScreenLogic logic;

    public bool IsOpen => canvas.enabled;

    void Awake()
    {
        createButton.onClick.AddListener(() => logic.Create(tagField.text.Trim()));
        renameButton.onClick.AddListener(() => logic.Rename(tagField.text.Trim(), newNameField.text.Trim()));
        // Several tags are separated by commas; the new name field is then the tag they merge into.
        removeButton.onClick.AddListener(() => logic.Remove(
            tagField.text.Split(',').Select(t => t.Trim()).Where(t => t.Length > 0).ToList(), newNameField.text.Trim()));
        closeButton.onClick.AddListener(() => logic.Close());
    }

    public void Open(IssueTagsEditScreenLogic logic)
    {
        this.logic = logic;
        tagField.text = string.Empty;
        newNameField.text = string.Empty;
        canvas.enabled = true;
    }

    public void Close()
    {
        canvas.enabled = false;
    }

    public void ShowTags(List<string> tags)
    {
        tagsText.text = tags.Count == 0 ? UserText.NoTagsInProject : string.Join("\n", tags);
    }
}
