/*
 * Names where the properties facade is shown: scene screen mode or a 3D panel.
 */
using PropsHelper;
using UnityEngine;
using UnityEngine.UI;
using ui6;

namespace PropsHelper
{
    public enum PropertiesFacadeLocationEnum
    {
        SceneScreenMode,
        Panel3D
    }
}
