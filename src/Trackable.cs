using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Belledex
{
	public abstract class Trackable : MonoBehaviour
	{
		[SerializeField, HideInInspector]
		protected string _targetPattern = "*";

		private Regex _targetPatternRegex;

		[SerializeField, HideInInspector]
		protected GameObject _drawable;

		private bool _registeredToTracker;

		private readonly Dictionary<RecognizedTarget, GameObject> _activeDrawables = new Dictionary<RecognizedTarget, GameObject>();

		protected Tracker _tracker;

		protected BelledexSDK _sdk;

		/// <summary>
		/// Event handler called when a target associated with this trackable is recognized. 
		/// </summary>
		internal abstract void OnTargetRecognized(RecognizedTarget recognizedTarget);

		/// <summary>
		/// Event handler called when a target associated with this trackable is lost. 
		/// </summary>
		internal abstract void OnTargetLost(RecognizedTarget lostTarget);


		public string TargetPattern
		{
			get => _targetPattern;
			set
			{
				_targetPattern = value;
				_targetPatternRegex = GetRegexFromTargetPattern(_targetPattern);
			}
		}

		public GameObject Drawable
		{
			get => _drawable;
			set => _drawable = value;
		}

		/// <summary>
		/// Should the targetname match the target pattern?
		/// </summary>
		/// <returns><c>true</c> if its matching pattern, <c>false</c> otherwise.</returns>
		internal bool IncludesTargetName(string targetName)
		{
			if (targetName == null)
			{
				// A null name never matches, whatever the pattern is.
				return false;
			}

			return _targetPatternRegex.Match(targetName).Success;
		}

		/// <summary>
		/// Instantiate a Drawable prefab
		/// </summary>
		internal void CreateDrawable(RecognizedTarget recognizedTarget)
		{
			var go = new GameObject();
			go.transform.SetParent(_sdk.AROrigin);
			go.name = recognizedTarget.DisplayName;

			if(_drawable != null)
			{
				// The prefab is created as a child of an empty holder. The tracker then moves the
				// holder, and the prefab keeps its own local offset.
				Instantiate(_drawable, go.transform, true);
			}
			
			go.transform.localScale = Vector3.one;
			recognizedTarget.Drawable = go;
			// Dictionary.Add throws if this target already has a drawable, so each target gets at
			// most one drawable per trackable.
			_activeDrawables.Add(recognizedTarget, go);
		}

		/// <summary>
		/// destroys a drawable
		/// </summary>
		internal void DestroyDrawable(RecognizedTarget lostTarget)
		{
			var go = GetDrawable(lostTarget);
			if (go != null)
			{
				Destroy(go);
				_activeDrawables.Remove(lostTarget);
			}
		}

		/// <summary>
		/// returns the assigned drawable for a target
		/// </summary>
		internal GameObject GetDrawable(RecognizedTarget recognizedTarget)
		{
			GameObject drawable;
			if (_activeDrawables.TryGetValue(recognizedTarget, out drawable))
			{
				return drawable;
			}

			return null;
		}

		private void Awake()
		{
			_sdk = FindObjectOfType<BelledexSDK>();

			if (_sdk == null)
			{
				Debug.LogError("Tracker was unable to find the BelledexSDK object.");
			}

			// The setter may already have built the regex before Awake. Only a pattern that came
			// from serialization still needs compiling here.
			if (_targetPatternRegex == null)
			{
				_targetPatternRegex = GetRegexFromTargetPattern(_targetPattern);
			}

			var scale = transform.localScale;
			if (!Mathf.Approximately(scale.x, scale.y) || !Mathf.Approximately(scale.x, scale.z) || !Mathf.Approximately(scale.y, scale.z))
			{
				Debug.LogWarning("Tracking might not be accurate when the trackable is using a non-uniform scale!");
			}

			// Registration is tried in Awake and again in Start, because the parent tracker may
			// not be found until later. The flag keeps the trackable from registering twice.
			RegisterToTracker();
		}

		private void Start()
		{
			if (!RegisterToTracker())
			{
				Debug.LogError("Unable to register this (Trackable) to it's tracker.");
			}
		}

		private bool RegisterToTracker()
		{
			if (!_registeredToTracker)
			{
				_tracker = GetComponentInParent<Tracker>();

				if (_tracker != null)
				{
					_tracker.RegisterTrackable(this);
					_registeredToTracker = true;
					return true;
				}

				return false;
			}

			return true;
		}

		internal static Regex GetRegexFromTargetPattern(string pattern)
		{
			var regexstringBuilder = new StringBuilder(Regex.Escape(pattern));
			// Escapes the whole pattern first, then turns the escaped wildcards back into groups.
			// "*" matches any run, "?" matches at most one character, and "|" ends one alternative
			// and anchors the next. For example, "a*|b?" becomes "^a(.*)$|^b(.?)$".
			pattern = regexstringBuilder.Replace("\\*", "(.*)").Replace("\\?", "(.?)").Replace("\\|", "$|^").ToString();

			// match everything that is inbetween the beginning and the end of the string 
			return new Regex("^" + pattern + "$(?!\\S)");
		}
	}
}
