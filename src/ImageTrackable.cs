/*
 * Turns the base class's recognition and loss callbacks into image-specific events and manages a
 * preview of the target. It keeps at most one preview renderer, on a hidden, unsaved GameObject. A
 * flat preview request replaces a cylinder renderer, and a cylinder request replaces a flat one.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

namespace Belledex
{
    [HelpURL("https://www.belledex.com/external/doc/expertedition/reference/html/class_belledex_1_1_image_trackable.html")]
    public class ImageTrackable : Trackable
    {
        [HideInInspector] 
        public OnImageRecognizedEvent OnImageRecognized = new OnImageRecognizedEvent();
        
        [HideInInspector] 
        public OnImageLostEvent OnImageLost = new OnImageLostEvent();
        
        [SerializeField, HideInInspector]
        private ScalingMode _scalingMode;

        public ScalingMode ScalingMode
        {
            get { return _scalingMode; }
            set { _scalingMode = value; }
        }
        
        [Serializable]
        public class OnImageRecognizedEvent : UnityEvent<ImageTarget> {}

        [Serializable]
        public class OnImageLostEvent : UnityEvent<ImageTarget> {}

        private TargetPreviewRenderer _previewRenderer;

        internal override void OnTargetRecognized(RecognizedTarget recognizedTarget)
        {
            // The cast uses as, so a recognized target that is not an ImageTarget reaches
            // listeners as null.
            OnImageRecognized.Invoke(recognizedTarget as ImageTarget);
        }

        internal override void OnTargetLost(RecognizedTarget lostTarget)
        {
            OnImageLost.Invoke(lostTarget as ImageTarget);
        }

        internal Texture2D Preview
        {
            // Unity's overloaded null check treats a destroyed renderer as missing, so after
            // HidePreview this returns null.
            get { return _previewRenderer != null ? _previewRenderer.Preview : null; }
        }

        internal void ShowImagePreview(Texture2D preview, int physicalHeight)
        {
            // A flat renderer is created when none exists or the current one is a cylinder
            // renderer. An existing flat renderer is reused and only receives the new texture and
            // height.
            if (_previewRenderer == null || _previewRenderer is TargetCylinderPreviewRenderer)
            {
                HidePreview();
                GameObject go = new GameObject("TargetPreviewRenderer");
                // HideAndDontSave keeps the renderer's GameObject out of the hierarchy and out of
                // saved scenes.
                go.hideFlags = HideFlags.HideAndDontSave;
                _previewRenderer = go.AddComponent<TargetPreviewRenderer>();
                _previewRenderer.Initialize(this);
            }

            _previewRenderer.Preview = preview;
            _previewRenderer.ImageTargetHeight = physicalHeight;
        }

        internal void ShowCylinderPreview(Texture2D preview, int physicalHeight, float circumferenceBase, float circumferenceTop)
        {
            TargetCylinderPreviewRenderer cylinderRenderer = _previewRenderer as TargetCylinderPreviewRenderer;
            if (cylinderRenderer == null)
            {
                HidePreview();
                GameObject go = new GameObject("TargetCylinderPreviewRenderer");
                go.hideFlags = HideFlags.HideAndDontSave;
                cylinderRenderer = go.AddComponent<TargetCylinderPreviewRenderer>();
                cylinderRenderer.Initialize(this);
                _previewRenderer = cylinderRenderer;
            }


            cylinderRenderer.Preview = preview;
            cylinderRenderer.ImageTargetHeight = physicalHeight;
            cylinderRenderer.CircumferenceBase = circumferenceBase;
            cylinderRenderer.CircumferenceTop = circumferenceTop;
            // The mesh is rebuilt after all three dimensions are set, so it uses the new height
            // and both circumferences together.
            cylinderRenderer.UpdateCylinderMesh();
        }

        internal void HidePreview()
        {
            // The field is not cleared here. The destroyed renderer then compares equal to null,
            // which is what both Show methods test before creating a new one.
            if (_previewRenderer != null)
            {
                DestroyImmediate(_previewRenderer.gameObject);
            }
        }
    }
}
