/*
 * Decides whether HUD overlays should be hidden: when the game is not in its in-game screen, is
 * loading, or has a blocking popup or focused panel open. The result is cached for a short
 * interval of unscaled time, so callers polling every frame query the game UI at most about twenty
 * times a second. Any exception counts as not hiding.
 */
using System;
using TMPro;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SpiritValeCooldownManager
{
    /// <summary>Hides HUD overlays when game menus or panels are open.</summary>
    internal static class GameUiGate
    {
        /// <summary>
        /// Measured in unscaled seconds, so the cache still expires while the game's time scale is
        /// zero.
        /// </summary>
        private const float CacheSeconds = 0.05f;

        private static float _nextCheck;
        private static bool _cachedHide;

        /// <summary>
        /// For example, a check at t=1.00 sets the next check to 1.05, and a call at 1.02 returns
        /// the cached answer.
        /// </summary>
        public static bool ShouldHideOverlays()
        {
            float now = Time.unscaledTime;
            if (now < _nextCheck)
            {
                return _cachedHide;
            }
            _nextCheck = now + CacheSeconds;
            _cachedHide = Compute();
            return _cachedHide;
        }

        /// <summary>
        /// Returns true at the first check that finds a reason to hide. A missing UI manager or any
        /// exception means show.
        /// </summary>
        private static bool Compute()
        {
            try
            {
                UIManager ui = App.UI;
                if (ui == null)
                {
                    return false;
                }

                if (!ui.IsInGame)
                {
                    return true;
                }

                if (!ui.IsShowingGameScreen)
                {
                    return true;
                }

                if (ui.IsLoading)
                {
                    return true;
                }

                if (PopupOpen(ui.Settings))
                {
                    return true;
                }
                if (PopupOpen(ui.SessionReady))
                {
                    return true;
                }
                // The death screen counts only when its component is active and enabled and its
                // game object is active in the hierarchy.
                if (ui.Death != null && ui.Death.isActiveAndEnabled && ui.Death.gameObject.activeInHierarchy)
                {
                    return true;
                }
                if (PopupOpen(ui.BuyPremium))
                {
                    return true;
                }
                if (PopupOpen(ui.Popup))
                {
                    return true;
                }
                if (PopupOpen(ui.Item))
                {
                    return true;
                }
                if (PopupOpen(ui.Monster))
                {
                    return true;
                }
                if (PopupOpen(ui.Player))
                {
                    return true;
                }

                if (PanelFocused(ui.Map))
                {
                    return true;
                }
                if (PanelFocused(ui.VendingSearch))
                {
                    return true;
                }
                if (PanelFocused(ui.PartySearch))
                {
                    return true;
                }

                UIGame game = ui.Game;
                if (game != null)
                {
                    if (PopupOpen(game.Friends))
                    {
                        return true;
                    }
                    if (PopupOpen(game.Guild))
                    {
                        return true;
                    }
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A null popup, or one whose IsOpen throws, counts as closed, so a missing popup never
        /// hides the overlay.
        /// </summary>
        private static bool PopupOpen(UIPopup popup)
        {
            try
            {
                return popup != null && popup.IsOpen;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The three PanelFocused overloads share one shape for the panel types that expose
        /// IsFocused: null or throwing counts as not focused.
        /// </summary>
        private static bool PanelFocused(UIWorldMap map)
        {
            try
            {
                return map != null && map.IsFocused;
            }
            catch
            {
                return false;
            }
        }

        private static bool PanelFocused(UIVendingSearch search)
        {
            try
            {
                return search != null && search.IsFocused;
            }
            catch
            {
                return false;
            }
        }

        private static bool PanelFocused(UIPartySearch search)
        {
            try
            {
                return search != null && search.IsFocused;
            }
            catch
            {
                return false;
            }
        }
    }
}
