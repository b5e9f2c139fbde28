using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Belledex
{
    /// <summary>
    /// Holds a single reply from the service. Info and Metadata are filled by the SDK, since their
    /// setters are internal.
    /// </summary>
    public class CloudRecognitionServiceResponse
    {
        /// <summary>
        /// True if the search image was recognized by the service against the Target Collection.
        /// </summary>
        public bool Recognized { get; internal set; }
        /// <summary>
        /// Info returned by the cloud recognition service.
        /// </summary>
        public IDictionary<string, string> Info { get; internal set; }
	
	    /// <summary>
	    /// Metadata returned by the cloud recognition service.
	    /// </summary>
	    public IDictionary<string, string> Metadata { get; internal set; }
    }
	
    [Serializable]
    public class CloudRecognitionService : TargetSource
    {
        /// <summary>
        /// Invoked when the Cloud Recognition Service has been initialized
        /// </summary>
        [Serializable]
        public class OnInitializedEvent : UnityEvent { }

        /// <summary>
        /// Invoked when there was an error when initializing the Cloud Recognition Service.
        /// </summary>
        [Serializable]
        public class OnInitializationErrorEvent : UnityEvent<Error> { }
        
        /// <summary>
        /// Invoked when we receive a response from the Cloud Recognition Service. Can be invoked in the continuous recognition mode and when calling Recognize.
        /// </summary>
        [Serializable]
        public class OnRecognitionResponseEvent : UnityEvent<CloudRecognitionServiceResponse> { }

        /// <summary>
        /// Invoked when there was an error when recognizing something using the Cloud Recognition Service.
        /// </summary>
        [Serializable]
        public class OnRecognitionErrorEvent : UnityEvent<Error> { }
        
        /// <summary>
        /// Invoked when an interruption occurred during continuous recognition.
        /// </summary>
        [Serializable]
        public class OnInterruptionEvent : UnityEvent<double> { }
        
        [SerializeField][HideInInspector]
        private string _clientToken;
        [SerializeField][HideInInspector]
        private string _groupId;
        [SerializeField][HideInInspector]
        private string _targetCollectionId;
        [SerializeField][HideInInspector]
        private CloudRecognitionServerRegion _serverRegion;
        /// <summary>
        /// The custom URL of the cloud recognition server.
        /// </summary>
        [SerializeField][HideInInspector]
        private string _customServerURL;

        /// <summary>
        /// The client token of the server where the search images will be recognized.
        /// </summary>
        public string ClientToken
        {
            get { return _clientToken; }
            set { _clientToken = value; }
        }
	    public string GroupId
	    {
	        get { return _groupId; }
	        set { _groupId = value; }
	    }
	
	    public string TargetCollectionId
	    {
	        get { return _targetCollectionId; }
	        set { _targetCollectionId = value; }
	    }
	    
        /// <summary>
        /// The server region where the search image will be recognized.
        /// </summary>
        public CloudRecognitionServerRegion ServerRegion 
	    {
	        get { return _serverRegion; }
	        set { _serverRegion = value; }
	    }

        /// <summary>
        /// The custom URL of the cloud recognition server, if using a dedicated server. This parameter is only used if the server region is set to Custom.
        /// </summary>
        public string CustomServerURL
        {
            get { return _customServerURL; }
            set { _customServerURL = value; }
        }

        /// <summary>
        /// Defines if the ContinuousRecognition is in progress.
        /// </summary>
        private bool IsContinuousRecognitionRunning { get; set; }

        /// <summary>
        /// Run once when the Cloud Recognition Service has been initialized.
        /// </summary>
        [SerializeField][HideInInspector]
        public OnInitializedEvent OnInitialized = new OnInitializedEvent();
        /// <summary>
        /// Run if there was an error when initializing the Cloud Recognition Service.
        /// </summary>
        [SerializeField][HideInInspector]
        public OnInitializationErrorEvent OnInitializationError = new OnInitializationErrorEvent();
        /// <summary>
        /// Run whenever something is recognized using the Cloud Recognition Service.
        /// </summary>
        [SerializeField][HideInInspector]
        public OnRecognitionResponseEvent OnRecognitionResponse = new OnRecognitionResponseEvent();
        /// <summary>
        /// Run whenever there was an error when recognizing something using the Cloud Recognition Service.
        /// </summary>
        [SerializeField][HideInInspector]
        public OnRecognitionErrorEvent OnRecognitionError = new OnRecognitionErrorEvent();
        /// <summary>
        /// Run whenever an interruption occurred during continuous recognition.
        /// </summary>
        [SerializeField][HideInInspector]
        public OnInterruptionEvent OnInterruption = new OnInterruptionEvent();

        internal override void Register (TrackerManager manager)
        {
            manager.RegisterCloudRecognitionService(this);
        }

        protected override void OnInitializeInternal ()
		{
			
		}

        /// <summary>
        /// The service is created in native code each time the source is enabled, under this
        /// source's Identifier. A null CustomServerURL is sent as an empty string.
        /// </summary>
        protected override void OnEnableInternal()
        {
            BelledexSDK.BelledexBridge.InstantiateCloudRecognitionService(ClientToken, GroupId, TargetCollectionId, (int)ServerRegion, CustomServerURL ?? "", Identifier);
        }

        /// <summary>
        /// Disabling only stops continuous recognition. The native service created on enable is
        /// destroyed only in OnDestroyInternal.
        /// </summary>
        protected override void OnDisableInternal()
        {
            StopContinuousRecognition();
        }

        protected override void OnDestroyInternal()
        {
            StopContinuousRecognition();
            BelledexSDK.BelledexBridge.DestroyCloudRecognitionService(Identifier);
        }
        
        /// <summary>
        /// Start recognizing search images in the background (the active camera feed is automatically used).
        /// </summary>
        public void StartContinuousRecognition (double interval)
        {
            if (!IsContinuousRecognitionRunning)
            {
                if (!IsEnabled)
                {
                    Debug.LogError("StartContinuousRecognition can only be called on an enabled tracker!");
                    return;
                }

                IsContinuousRecognitionRunning = true;
                BelledexSDK.BelledexBridge.StartContinuousRecognition(interval, Identifier);
            }
        }

        /// <summary>
        /// Stop recognizing search images in the background.
        /// </summary>
        public void StopContinuousRecognition ()
        {
            if (IsContinuousRecognitionRunning)
            {
                IsContinuousRecognitionRunning = false;
                BelledexSDK.BelledexBridge.StopContinuousRecognition(Identifier);
            }
        }
        
        /// <summary>
        /// Call to manually start the recognition of a search image in the cloud, using the active camera feed.
        /// </summary>
        public void Recognize()
        {
            if (!IsEnabled)
            {
                Debug.LogError("Recognize can only be called on an enabled tracker!");
                return;
            }
            BelledexSDK.BelledexBridge.Recognize(Identifier);
        }
    }
}    
