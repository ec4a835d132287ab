/*
 * Polls an Escape key action each frame and turns one press into one back-out step, tried in a
 * fixed order: HUD panels first, then the build controller's open machine, train or project, its
 * selection and each tool mode, and last the pause menu or the main menu. Each branch acts and
 * returns, so one press takes exactly one step.
 */
using FenraTix.Building;
using FenraTix.UI;
using UnityEngine;
using UnityEngine.InputSystem;

namespace FenraTix.Game
{
    /// <summary>
    /// Handles what Escape means: close the topmost open panel, then back out of a selected machine,
    /// a selection or a build mode, then open the pause menu.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class GameSceneController : MonoBehaviour
    {
        [SerializeField] private BuildController _buildController;
        [SerializeField] private GameHudController _hud;

        private InputAction _backAction;

        private void OnEnable()
        {
            // The action is created here and disposed in OnDisable, so Update depends on the
            // component being enabled, and re-enabling builds a fresh action.
            _backAction = new InputAction("Back", InputActionType.Button, "<Keyboard>/escape");
            _backAction.Enable();
        }

        private void OnDisable()
        {
            _backAction.Disable();
            _backAction.Dispose();
            _backAction = null;
        }

        private void Update()
        {
            // This is true only on the frame the key goes down, so holding Escape does not run
            // through several steps.
            if (!_backAction.WasPressedThisFrame()) return;

            // A single press backs out of whichever screen is open on top, rather than the whole page.
            if (_hud != null && _hud.IsChatOpen) { _hud.CloseChat(); return; }
            if (_hud != null && _hud.IsMatrixOpen) { _hud.CloseMatrix(); return; }
            if (_hud != null && _hud.IsHandbookOpen) { _hud.CloseHandbook(); return; }
            if (_hud != null && _hud.IsStatsOpen) { _hud.CloseStats(); return; }
            if (_hud != null && _hud.IsSpawnMenuOpen) { _hud.CloseSpawnMenu(); return; }
            if (_hud != null && _hud.IsShopOpen) { _hud.CloseShop(); return; }
            // The pause menu is checked after the chat, matrix, handbook, stats, spawn and shop
            // panels, so if one of those is open alongside it, that panel closes first.
            if (_hud != null && _hud.IsPauseMenuOpen) { _hud.ClosePauseMenu(); return; }
            if (_hud != null && _hud.IsBuildMenuOpen) { _hud.CloseBuildMenu(); return; }
            if (_hud != null && _hud.IsInventoryOpen) { _hud.CloseInventory(); return; }

            if (_buildController != null && (_buildController.SelectedMachine != null
                                          || _buildController.SelectedTrain != null
                                          || _buildController.SelectedProject != null))
            {
                // A selected train or project is closed through the same call as a machine.
                _buildController.CloseMachine();
                return;
            }

            if (_buildController != null && _buildController.HasSelection)
            {
                _buildController.ClearSelection();
                return;
            }

            if (_buildController != null && _buildController.HandDrillMode)
            {
                // Toggling runs only when the mode is on, so here it always switches the mode off.
                _buildController.ToggleHandDrill();
                return;
            }

            if (_buildController != null && _buildController.SignalMode)
            {
                _buildController.ToggleSignalMode();
                return;
            }

            if (_buildController != null && _buildController.MoveMode)
            {
                _buildController.ToggleMoveMode();
                return;
            }

            if (_buildController != null && _buildController.CableMode)
            {
                _buildController.ToggleCableMode();
                return;
            }

            if (_hud != null)
            {
                _hud.OpenPauseMenu();
                return;
            }

            // Without a HUD to show the pause menu, Escape leaves for the main menu instead.
            GameFlow.ReturnToMainMenu();
        }
    }
}
