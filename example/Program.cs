// Plays Unity's part for a small AR scene: builds it in code the way a user sets it up in the
// editor, runs frames on the stand-ins, and prints what the components report.
using System;
using Belledex;
using BelledexNative;
using UnityEngine;

// The editor with Live Preview, where the SDK runs on the native library.
Engine.SetPlatform(RuntimePlatform.WindowsEditor);

var sdk = new GameObject("Belledex SDK").AddComponent<BelledexSDK>();
sdk.ARCamera = new GameObject("AR Camera").AddComponent<Camera>();
sdk.AROrigin = new GameObject("AR Origin").transform;
sdk.OnSDKInitialized.AddListener(() => Console.WriteLine("SDK initialized"));

new GameObject("Background Camera").AddComponent<CameraFrameRenderer>();
new GameObject("Device Camera").AddComponent<DeviceCamera>();

var livePreview = new GameObject("Live Preview").AddComponent<LivePreview>();
livePreview.LivePreviewMode = LivePreviewMode.StaticImage;
livePreview.StaticImage = new Texture2D(640, 480);

var tracker = new GameObject("Image Tracker").AddComponent<ImageTracker>();
tracker.TargetCollectionResource = new TargetCollectionResource { TargetPath = "targets.wtc" };
tracker.OnTargetsLoaded.AddListener(() => Console.WriteLine("Targets loaded"));

var trackableObject = new GameObject("Image Trackable");
trackableObject.transform.SetParent(tracker.transform);
var trackable = trackableObject.AddComponent<ImageTrackable>();
trackable.Drawable = new GameObject("Drawable");
trackable.OnImageRecognized.AddListener(target => Console.WriteLine("Recognized " + target.Name + ", its drawable at " + target.Drawable.transform.position));
trackable.OnImageLost.AddListener(target => Console.WriteLine("Lost " + target.Name));

Engine.Step(2);
Console.WriteLine("The camera sees the poster");
NativeBridge.SeenTargets.Add(new SeenTarget { Name = "poster", Pose = Matrix4x4.TRS(new Vector3(0.2f, 0, 2), Quaternion.identity, Vector3.one) });
Engine.Step(5);
Console.WriteLine("The poster leaves the camera's view");
NativeBridge.SeenTargets.Clear();
Engine.Step(2);
