/*
 * Declares how markup shapes open their property inspectors. Each shape kind has its own show
 * method, which takes the shape and an InspectorOpenData bundle of close and delete callbacks. A
 * separate method closes the open inspector.
 */
using ui6;
using UnityEngine;

namespace markup.create
{
  public struct InspectorOpenData
  {
    public System.Action HandleCloseClick;
    public System.Action HandleDeleteClick;
  }

  public interface IHasInspectors : IRefreshInspector
  {
    /// <summary>
    /// Arrow and line both take MPArrow, and rect, text and ellipse all take MPRect. The parameter
    /// type alone does not tell these kinds apart, so the method called is what selects the
    /// inspector.
    /// </summary>
    void HandleShowArrow( MPArrow shape, bool dummyInspector, InspectorOpenData openData  );
    void HandleShowLine( MPArrow mPArrow, bool dummyInspector, InspectorOpenData openData  );
    void HandleShowRect( MPRect mPRect, bool dummyInspector, InspectorOpenData openData  );
    void HandleShowText( MPRect shape, bool dummyInspector, InspectorOpenData openData  );
    void HandleShowEllipse( MPRect mPRect, bool dummyInspector, InspectorOpenData openData );
    void HandleShowPen( MPPen shape, bool dummyInspector, InspectorOpenData openData  );
    void HandleShowPolygon( MPPolygon mPPolyline, bool dummyInspector, InspectorOpenData openData  );
    void HandleShowPolyline( MPPolyline jointLine, bool dummyInspector, InspectorOpenData openData  );
    void HandleShowCallout( MPCallout shape, bool dummyInspector, InspectorOpenData openData  );
    /// <summary>
    /// The pin and stamp variants take no dummyInspector flag, unlike the shape variants above.
    /// </summary>
    void HandleShowRegularPin( PinEditableShape shape, InspectorOpenData openData  );
    void HandleShowStampPin( StampEditableShape shape, InspectorOpenData openData  );

    void CloseInspector();
  }
}
