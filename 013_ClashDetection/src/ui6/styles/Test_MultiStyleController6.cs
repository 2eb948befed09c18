using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

#if VIM_CLIENT
#endif
#if VIM_CLIENT
namespace ui6.styles
#else
namespace ui6.styles
#endif
{
    [ExecuteInEditMode]
    public class Test_MultiStyleController6 : MonoBehaviour
    {
        [SerializeField]
        private MultiStateButtonStyleController6 controller;

        [SerializeField]
        private bool testHover;
        [SerializeField]
        private bool testIntercatable;
        [SerializeField]
        private int testState;

        private void Awake()
        {
            if(Application.isPlaying)
            {
                Debug.LogError("Test_MultiStyleController6 should be removed");
            }

            if(controller == null)
            {
                controller = GetComponent<MultiStateButtonStyleController6>();
            }
        }

        private void Update()
        {
            if (controller != null)
            {
                controller.TestRefresh(testHover, testIntercatable, testState);
            }
        }
    }
}
