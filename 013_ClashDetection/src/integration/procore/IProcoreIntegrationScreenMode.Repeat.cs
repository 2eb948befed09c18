/*
 * Procore screen mode contract: title format, simulated action click, activate and deactivate.
 */
namespace integration.procore {
	public interface IProcoreIntegrationScreenMode {
		string GetTitleFormat();
		void ImitateActionBtnClick();
		void Activate();
		void Deactivate();
	}
}
