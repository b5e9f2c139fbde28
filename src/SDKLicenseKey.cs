using UnityEngine;

namespace Belledex {
    
    [System.Serializable()]
    public class SDKLicenseKey : ScriptableObject {

        /// <summary>
        /// Holds the Belledex License key, defined as a string property.
        /// </summary>
        [SerializeField][HideInInspector]
        private string _belledexLicenseKey = "";
        
        /// <summary>
        /// Returns the Belledex license key as a string value.
        /// </summary>
        public string Value {
            get { return _belledexLicenseKey; }
            set { _belledexLicenseKey = value; }
        }

        /// <summary>
        /// Contains the instance of this game object
        /// </summary>
        public static SDKLicenseKey Instance;

        /// <summary>
        /// Whichever key asset was enabled most recently becomes Instance. BelledexSDK reads it in
        /// Start only when no key was set through the property.
        /// </summary>
        private void OnEnable() {
            Instance = this;
        }
    }
}
