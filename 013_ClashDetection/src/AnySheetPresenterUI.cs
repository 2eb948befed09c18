/*
 * Holds the scene references that AnySheetPresenter reads for its two views, its containers and
 * its loading UI.
 */
using UnityEngine;

public class AnySheetPresenterUI : MonoBehaviour
{
    public GameObject sheetContainer;
    public LegacySheetView5 legacyView;
    public PDVFSheetView5 pdvfView;
    public GameObject loadingContainer;
    public LoadingAndErrorsUI LoadingHandler;
}
