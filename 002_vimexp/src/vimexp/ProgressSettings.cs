/*
 * Divides the progress bar among export phases with fixed weights that sum to 1.00. Phases that
 * will not run get a share of 0, and the remaining shares are scaled up to sum to 1 again. Create
 * is the only way to build an instance.
 */
using vim;

namespace vimexp {
 public class ProgressSettings {
	const float ctm_3d = 0.55f;
	const float ctm_views = 0.04f;
	const float ctm_sheets = 0.26f;
	const float ctm_fix_right = 0.12f;
	const float ctm_commit = 0.03f;

	public float tm_3d { get; private set; }
	public float tm_views { get; private set; }
	public float tm_sheets { get; private set; }
	public float tm_fix_right { get; private set; }
	public float tm_commit { get; private set; }

	public float tm_views_and_sheets { get { return tm_views + tm_sheets; } }
	public float tm_export { get { return tm_3d + tm_views + tm_sheets; } }

	private void Init(ExportParams exportParams, bool needFixRightId) {
	 tm_3d = ctm_3d;
	 tm_views = ctm_views;
	 tm_sheets = ctm_sheets;
	 tm_fix_right = ctm_fix_right;
	 tm_commit = ctm_commit;

	 float tmAccum = 0f;
	 if (!exportParams.model3d) { tm_3d = 0; tmAccum += ctm_3d; }
	 // This check uses views_within_model, not the views flag.
	 if (!exportParams.views_within_model) { tm_views = 0f; tmAccum += ctm_views; }
	 if (!exportParams.sheets) { tm_sheets = 0f; tmAccum += ctm_sheets; }
	 // The fix-right share is kept only when the 3D model is exported and a fix is needed.
	 if (!exportParams.model3d || !needFixRightId) { tm_fix_right = 0f; tmAccum += ctm_fix_right; }

	 // For a sheets-only export, the skipped shares add up to 0.55+0.04+0.12=0.71 and the scale is
	 // 1/0.29≈3.45. That gives sheets ≈0.897 and commit ≈0.103. Commit is never dropped, so the
	 // divisor stays at least 0.03.
	 tmAccum = 1f / (1f - tmAccum);
	 tm_3d *= tmAccum;
	 tm_views *= tmAccum;
	 tm_sheets *= tmAccum;
	 tm_fix_right *= tmAccum;
	 tm_commit *= tmAccum;
	}

	/// <summary>
	/// Replaces the two shares directly. The other shares are not rescaled.
	/// </summary>
	public void SetTimes(float tm_commit, float tm_sheets) {
	 this.tm_commit = tm_commit;
	 this.tm_sheets = tm_sheets;
	}

	public static ProgressSettings Create(ExportParams exportParams, bool needFixRightId) {
	 var p = new ProgressSettings();
	 p.Init(exportParams, needFixRightId);
	 return p;
	}
 }
}
