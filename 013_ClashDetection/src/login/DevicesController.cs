/*
 * Turns session records into display rows and shows them as a list of deletable devices.
 * DeviceDesctriptor builds the text of one row from a session, and DeviceView paints it and
 * reports a left click on its delete area. DevicesCollectionController makes a view per
 * descriptor, relays each view's delete request to its own OnDeleteItem and asks for a repaint.
 */
namespace login;

using aux;
using ui5;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System;

public sealed class DeviceDesctriptor
{
    public string UUID { get { return rawData.UUID; } }
    public string DeviceId { get { return rawData.DeviceID; } }
    public readonly string DeviceName;
    public readonly string OperationSystem;
    public readonly string Location;
    public readonly string IP;
    public readonly string Activity;
    public DateTime UpdatedAt { get { return rawData.UpdatedAt; } }
    /// <summary>
    /// Settable so deletion of all rows can be disabled while a removal is in flight; DeviceView
    /// reads it for the delete button.
    /// </summary>
    public bool Interactable { get; set; }

    readonly amazon.lib.RevisionControl.Session rawData;

    public DeviceDesctriptor(amazon.lib.RevisionControl.Session session, bool interactable = true)
    {
        rawData = session;
        // Example: Device "Phone" and User "u1" give "Phone (u1)"; an empty Device gives "- (u1)",
        // and with an empty User too it gives "- ()", which AdoptTitle shows as unknown.
        DeviceName = string.IsNullOrEmpty(rawData.other.Device) ?
            "- (" + rawData.other.User + ")" :
            rawData.other.Device + " (" + rawData.other.User + ")";
        OperationSystem = rawData.other.Os;
        // A city gives "City, Country"; without one, just the country, or an empty string when
        // Country is null.
        Location = !string.IsNullOrEmpty(rawData.LastPlace.City) ?
            rawData.LastPlace.City + ", " + rawData.LastPlace.Country :
            rawData.LastPlace.Country ?? "";
        IP = rawData.LastIp;
        // Converted to local time and formatted as day, short month name, year, hours and minutes.
        Activity = rawData.UpdatedAt.ToLocalTime().ToString("dd MMM yyyy, HH:mm");
        Interactable = interactable;
    }
}

public sealed class DeviceView : BaseItem5<DeviceDesctriptor>
{
    [Header("Device info")]
    [SerializeField] Text deviceRoleElement = null;
    [Space]
    [SerializeField] Text osElement = null;
    [Space]
    [SerializeField] Text locationElement = null;
    [SerializeField] Text ipElement = null;
    [Space]
    [SerializeField] Text activityElement = null;
    [Space]
    [SerializeField] Area5 deleteElement = null;
    public event Action<DeviceDesctriptor> OnDeleteItem;

    protected override string Name => Model?.DeviceName;

    protected override void Start()
    {
        base.Start();

        deleteElement.onPointerClickWasOccurred += (PointerEventData data) =>
        {
            // Only a left click asks for deletion, and the descriptor itself is passed so the
            // owner knows which row.
            if (data.button != PointerEventData.InputButton.Left)
                return;

            OnDeleteItem?.Invoke(Model);
        };
    }

    public void Repaint(string role, string os, string location, string ip, string activity, bool isPasive)
    {
        deviceRoleElement.text = role;
        osElement.text = os;
        locationElement.text = location;
        ipElement.text = ip;
        activityElement.text = activity;
    }

    public override void Release()
    {
        base.Release();
        // Drops every handler, including the one InitializeItem adds, so a released view raises no
        // delete requests to its old owner.
        OnDeleteItem = null;
    }

    protected override void Repaint(DeviceDesctriptor model)
    {
        deviceRoleElement.text = AdoptTitle(model?.DeviceName);
        osElement.text = AdoptTitle(model?.OperationSystem);
        locationElement.text = model?.Location ?? string.Empty;
        ipElement.text = model?.IP ?? string.Empty;
        activityElement.text = model?.Activity ?? string.Empty;

        // With no model the delete area stays disabled.
        deleteElement.interactable = model?.Interactable ?? false;
    }

    static string AdoptTitle(string title)
    {
        if (string.IsNullOrEmpty(title))
            return aux.UserText.Unknown;

        // Case-insensitive match for the name built when both device and user are empty.
        if (string.Compare("- ()", title, true) == 0)
            return aux.UserText.Unknown;

        return title;
    }
}

public sealed class DevicesCollectionController : BaseDynamicItemCollection5<DeviceDesctriptor, DeviceView>
{
    #region Exposed Fields

    [Header("Top group")]
    [SerializeField] Text sessionsCountElement = null;

    #endregion // Exposed Fields


    #region Public methods

    public void RepaintSessionText(string text)
    {
        sessionsCountElement.text = text;
    }

    #endregion // Public methods

    public event System.Action<DeviceDesctriptor> OnDeleteItem;

    public readonly IEventedProperty<bool> Interactable = new EventedProperty<bool>();

    protected override void Start()
    {
        base.Start();

        Interactable.OnChanged += (bool data) =>
        {
            FireRepaintRequest();
        };
    }

    protected override void InitializeItem(DeviceView item)
    {
        base.InitializeItem(item);

        // Relayed to this controller's subscribers, which start the removal, and then a repaint is
        // requested.
        item.OnDeleteItem += (DeviceDesctriptor model) =>
        {
            OnDeleteItem?.Invoke(model);
            FireRepaintRequest();
        };
    }
}
