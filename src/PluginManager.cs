/*
 * Keeps the list of Plugin components and routes native callbacks to them by identifier. Plugins
 * registered before Initialize are initialized together when it runs. Plugins registered once the
 * SDK reports itself initialized are initialized straight away in RegisterPlugin. Deregistering
 * can ask the device camera to set up the platform camera, and the two query methods report
 * whether any plugin has an input module or also wants camera-frame rendering.
 */
using System.Collections.Generic;
using System;

namespace Belledex
{
    internal class PluginManager
    {
        private readonly List<Plugin> _plugins = new List<Plugin>();

        private BelledexSDK _sdk;

        internal void Initialize(BelledexSDK sdk)
        {
            foreach (var plugin in _plugins)
            {
                plugin.Initialize();
            }
            // Until this assignment RegisterPlugin only adds plugins to the list. After it,
            // RegisterPlugin initializes each new plugin itself whenever _sdk.Initialized is true.
            _sdk = sdk;
        }

        internal void RegisterPlugin(Plugin plugin)
        {
            _plugins.Add(plugin);
            if (_sdk != null && _sdk.Initialized == true)
            {
                plugin.Initialize();
            }
        }

        internal void DeregisterPlugin(Plugin plugin)
        {
            _plugins.Remove(plugin);
            // Runs only when no remaining plugin has an input module and both the SDK and its
            // device camera are set.
            if (HasPluginsWithInputModule() == false && _sdk != null && _sdk.DeviceCamera != null)
            {
                _sdk.DeviceCamera.InitializePlatformCameraIfNeeded();
            }
        }

        internal bool HasPluginsWithInputModule()
        {
            foreach (var plugin in _plugins)
            {
                if (plugin.HasInputModule == true)
                {
                    return true;
                }
            }
            return false;
        }

        internal bool RequestsCameraFrameRendering()
        {
            foreach (var plugin in _plugins)
            {
                // Both flags must hold on the same plugin; a plugin that requests rendering
                // without an input module does not count.
                if (plugin.HasInputModule == true 
                    && plugin.RequestsCameraFrameRendering == true)
                {
                    return true;
                }
            }
            return false;
        }

        internal void CameraFrameAvailable(string pluginIdentifier, CameraFrame cameraFrame)
        {
            CallOnPlugin(pluginIdentifier, plugin =>
            {
                plugin.CameraFrameAvailable(cameraFrame);
            });
        }

        internal void OnCameraReleased(string pluginIdentifier)
        {
            CallOnPlugin(pluginIdentifier, plugin =>
            {
                plugin.CameraReleased();
            });
        }

		internal void OnCameraReleaseFailed(string pluginIdentifier, Error error)
        {
            CallOnPlugin(pluginIdentifier, (plugin) =>
            {
                plugin.CameraReleaseFailed(error);
            });
        }

        internal void OnErrorRegisteringPlugin(string pluginIdentifier, Error error)
        {
            CallOnPlugin(pluginIdentifier, (plugin) =>
            {
                plugin.ErrorRegisteringPlugin(error);
            });
        }

        /// <summary>
        /// Matches the identifier exactly and stops at the first match. With duplicate identifiers
        /// only the earliest registered plugin receives the call, and an unknown identifier does
        /// nothing.
        /// </summary>
        private void CallOnPlugin(string pluginIdentifier, Action<Plugin> action)
        {
            foreach(var plugin in _plugins)
            {
                if(plugin.Identifier == pluginIdentifier)
                {
                    action.Invoke(plugin);
                    break;
                }
            }
        }
    }
}
