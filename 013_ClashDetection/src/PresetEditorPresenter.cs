/*
 * Static entry point for the preset editor. It forwards open and close requests, together with the
 * caller's connector, to the PresetEditorController singleton.
 */
using aux;

public class PresetEditorPresenter
{
    public static PresetEditorPresenter Instance { get { return LSingleton<PresetEditorPresenter>.Instance; } }

    private PresetEditorController controller { get { return Singleton<PresetEditorController>.Instance; } }

    public void Open(PresetEditorController.Connector connector)
    {
        controller.Open(connector);
    }

    public void CloseWithoutSaving(PresetEditorController.Connector connector)
    {
        // Forwards only when a controller instance already exists.
        if (Singleton<PresetEditorController>.IsInstantiated())
        {
            controller.CloseWithoutSaving(connector);    
        }
    }

    public void OpenWindowWithSelectedPreset(PresetEditorController.Connector connector, PropertiesPresetData preset)
    {
        // The editor is opened before the preset is selected in it.
        controller.Open(connector);
        PresetEditorController.Instance.SelectPreset(preset);
    }
}
