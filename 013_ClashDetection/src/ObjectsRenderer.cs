/*
 * Hooks the scene renderer into a Unity camera: before culling it asks SceneBuilder to render with
 * this camera. After rendering it copies or visualizes the image and then fires a native render
 * event from the StreamVIM plugin. Changes to several display settings each call
 * DisableScreenshot, and Shift+Alt+V cycles the debug visualization mode.
 */
using System;
using System.Runtime.InteropServices;
using settings;
using UnityEngine;

public class ObjectsRenderer : MonoBehaviour
{
	private enum VisualizationMode
	{
		Color,
		Depth,
		Normals,
		DepthNormals
	}

	/// <summary>
	/// Taken from the Camera on the same GameObject in Start; OnPreCull passes it to SceneBuilder.
	/// </summary>
	private Camera renderCamera;

	[SerializeField]
	private VisualizationMode visualizationMode;

	[SerializeField]
	private Material _depthNormalVisualizerMaterial;

	/// <summary>
	/// Returns the native callback that GL.IssuePluginEvent runs on the render thread.
	/// </summary>
	[DllImport("StreamVIM")]
	private static extern IntPtr SceneBuilder_GetRenderEventFunc();

	private void Start()
	{
		// The handlers ignore their event arguments and all route to DisableScreenShortRequest.
		SettingsService.Instance.CurrentSettings.OverallQualityChanged += delegate
		{
			DisableScreenShortRequest();
		};
		SettingsService.Instance.CurrentSettings.SSAOChanged += delegate
		{
			DisableScreenShortRequest();
		};
		SettingsService.Instance.CurrentSettings.IsToneMappingActivated.OnChanged += delegate
		{
			DisableScreenShortRequest();
		};
		SettingsService.Instance.CurrentSettings.OnAreTotalRealtimeShadowsEnabledWasChanged += delegate
		{
			DisableScreenShortRequest();
		};
		SettingsService.Instance.CurrentSettings.FOVChanged += delegate
		{
			DisableScreenShortRequest();
		};
		SettingsService.Instance.CurrentSettings.VisibilityDistanceChanged += delegate
		{
			DisableScreenShortRequest();
		};
		SettingsService.Instance.CurrentSettings.CameraHeightChanged += delegate
		{
			DisableScreenShortRequest();
		};
		SettingsService.Instance.CurrentSettings.OnPointCloudSizeWasChanged += DisableScreenShortRequest;
		SettingsService.Instance.CurrentSettings.BackgroundType.OnChanged += delegate
		{
			DisableScreenShortRequest();
		};
		SettingsService.Instance.CurrentSettings.BackgroundColor.OnChanged += delegate
		{
			DisableScreenShortRequest();
		};
		renderCamera = GetComponent<Camera>();
	}

	private void OnPreCull()
	{
		if (!(SceneBuilder.Instance == null))
		{
			SceneBuilder.Instance.renderScene(renderCamera, null);
		}
	}

	private void OnRenderImage(RenderTexture source, RenderTexture destination)
	{
		// Depth, Normals and DepthNormals set the material's _visualizationMode to 0, 1 and 2.
		// Without a material, and in Color mode, the source is copied unchanged.
		switch (visualizationMode)
		{
		case VisualizationMode.Depth:
			if (_depthNormalVisualizerMaterial != null)
			{
				_depthNormalVisualizerMaterial.SetFloat("_visualizationMode", 0f);
				Graphics.Blit(source, destination, _depthNormalVisualizerMaterial);
			}
			else
			{
				Graphics.Blit(source, destination);
			}
			break;
		case VisualizationMode.Normals:
			if (_depthNormalVisualizerMaterial != null)
			{
				_depthNormalVisualizerMaterial.SetFloat("_visualizationMode", 1f);
				Graphics.Blit(source, destination, _depthNormalVisualizerMaterial);
			}
			else
			{
				Graphics.Blit(source, destination);
			}
			break;
		case VisualizationMode.DepthNormals:
			if (_depthNormalVisualizerMaterial != null)
			{
				_depthNormalVisualizerMaterial.SetFloat("_visualizationMode", 2f);
				Graphics.Blit(source, destination, _depthNormalVisualizerMaterial);
			}
			else
			{
				Graphics.Blit(source, destination);
			}
			break;
		default:
			Graphics.Blit(source, destination);
			break;
		}
		// The plugin event with id 0 fires every frame after the blit, whatever the mode.
		GL.IssuePluginEvent(SceneBuilder_GetRenderEventFunc(), 0);
	}

	private void DisableScreenShortRequest()
	{
		DisableScreenshot.Call();
	}

	private void OnGUI()
	{
		if (Event.current == null)
		{
			return;
		}
		// Cycles Color, Depth, Normals, DepthNormals and back to Color, one step per V key press
		// with both Shift and Alt held.
		if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.V && Event.current.modifiers.Has(EventModifiers.Shift) && Event.current.modifiers.Has(EventModifiers.Alt))
		{
			if (visualizationMode == VisualizationMode.Color)
			{
				visualizationMode = VisualizationMode.Depth;
			}
			else if (visualizationMode == VisualizationMode.Depth)
			{
				visualizationMode = VisualizationMode.Normals;
			}
			else if (visualizationMode == VisualizationMode.Normals)
			{
				visualizationMode = VisualizationMode.DepthNormals;
			}
			else if (visualizationMode == VisualizationMode.DepthNormals)
			{
				visualizationMode = VisualizationMode.Color;
			}
		}
	}
}
