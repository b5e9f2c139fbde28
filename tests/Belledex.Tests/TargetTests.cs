/*
 * Checks the geometry that recognised image targets and target previews report, on Android scenes
 * built through SceneTest. Targets are fed into NativeBridge with See and the scene is stepped so
 * that a wildcard trackable raises OnImageRecognized; preview tests call the trackable's show and
 * hide methods and read back the renderer objects and their meshes.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Belledex.Tests
{
    public class TargetTests : SceneTest
    {
        [Fact]
        public void DistancesComeFromThePositionsOfTheRecognisedTargets()
        {
            Engine.SetPlatform(RuntimePlatform.Android);
            var tracker = CreateImageTrackingScene();
            // Two concurrent targets let both seen targets be recognised in the same run.
            tracker.MaximumNumberOfConcurrentTrackableTargets = 2;
            var targets = new Dictionary<string, ImageTarget>();
            // The pattern "*" matches every target; the dictionary keys each one by name.
            AddTrackable<ImageTrackable>(tracker, "*").OnImageRecognized.AddListener(t => targets[t.Name] = t);
            See("a", new Vector3(0, 0, 3));
            See("b", new Vector3(4, 0, 3));

            Engine.Step(2);

            // From a at (0,0,3) to b at (4,0,3) the distance is 4; with the camera at the origin,
            // b lies sqrt(4²+3²) = 5 away.
            Assert.Equal(4f, targets["a"].ComputeDistanceToImageTarget(targets["b"]), 4);
            Assert.Equal(5f, targets["b"].ComputeCameraDistanceToTarget(), 4);
        }

        [Fact]
        public void ATargetsPreviewStandsAtTheOriginUntilItIsHiddenOrItsTrackableIsGone()
        {
            Engine.SetPlatform(RuntimePlatform.Android);
            var trackable = AddTrackable<ImageTrackable>(CreateImageTrackingScene(), "*");
            var origin = Object.FindObjectOfType<BelledexSDK>().AROrigin;
            origin.position = new Vector3(1, 0, 0);
            origin.localScale = new Vector3(2, 2, 2);
            var texture = Picture(200, 100);

            // The 200×100 texture gives the preview an aspect ratio of 2, which the scale check
            // below depends on.
            trackable.ShowImagePreview(texture, 250);
            Engine.Step();
            var preview = Object.FindObjectOfType<TargetPreviewRenderer>();
            Assert.Equal(HideFlags.HideAndDontSave, preview.gameObject.hideFlags);
            Assert.Equal(4, preview.GetComponent<MeshFilter>().mesh.vertices.Length);
            var material = preview.GetComponent<MeshRenderer>().material;
            Assert.Equal("Unlit/Texture", material.shader.name);
            Assert.Same(texture, material.mainTexture);
            // The preview sits on the origin's position and is turned so that its forward axis
            // points along −z.
            AssertNear(origin.position, preview.transform.position);
            AssertNear(new Vector3(0, 0, -1), preview.transform.rotation * new Vector3(0, 0, 1));
            // The origin's scale, the short side shrunk by the aspect ratio, and a tenth.
            AssertNear(new Vector3(0.2f, 0.2f, 0.1f), preview.transform.localScale);

            trackable.ScalingMode = ScalingMode.FullScale;
            Engine.Step();
            // Full scale shrinks each axis by a factor of four against the default mode for this
            // 250-wide target.
            AssertNear(new Vector3(0.05f, 0.05f, 0.025f), preview.transform.localScale);

            // A null texture disables the renderer but keeps the preview object.
            trackable.ShowImagePreview(null, 250);
            Engine.Step();
            Assert.False(preview.GetComponent<MeshRenderer>().enabled);

            // Showing a cylinder replaces the flat preview, which compares equal to null once
            // destroyed, as Unity objects do.
            trackable.ShowCylinderPreview(texture, 250, 1, 1);
            Assert.True(preview == null);
            var cylinder = Object.FindObjectOfType<TargetCylinderPreviewRenderer>();
            Assert.Equal(130, cylinder.GetComponent<MeshFilter>().mesh.vertices.Length);
            trackable.HidePreview();
            Assert.True(cylinder == null);

            trackable.ShowImagePreview(texture, 250);
            preview = Object.FindObjectOfType<TargetPreviewRenderer>();
            // Destroying the trackable takes its preview with it after the frames have run.
            Object.Destroy(trackable.gameObject);
            Engine.Step(2);
            Assert.True(preview == null);
        }

        [Fact]
        public void TheCylinderMeshIsAnArcOfTheCircumferenceAndEmptyWithoutOne()
        {
            Engine.SetPlatform(RuntimePlatform.Android);
            var trackable = AddTrackable<ImageTrackable>(CreateImageTrackingScene(), "*");
            var texture = Picture(4, 2);
            Vector3[] Vertices() => Object.FindObjectOfType<TargetCylinderPreviewRenderer>().GetComponent<MeshFilter>().mesh.vertices;

            // Zero circumferences give a mesh with no vertices at all.
            trackable.ShowCylinderPreview(texture, 100, 0, 0);
            Assert.Empty(Vertices());

            // A circumference of 1 closes the circle of radius 0.5, starting in front.
            trackable.ShowCylinderPreview(texture, 100, 1, 1);
            var vertices = Vertices();
            // Vertices come in top/bottom pairs, even indices at height 1 and odd ones at 0: 130
            // vertices are 65 pairs, index 64 is halfway round and index 128 closes back on index
            // 0.
            Assert.Equal(130, vertices.Length);
            AssertNear(new Vector3(0, 1, -0.5f), vertices[0]);
            AssertNear(new Vector3(0, 0, -0.5f), vertices[1]);
            AssertNear(new Vector3(0, 1, 0.5f), vertices[64]);
            AssertNear(vertices[0], vertices[128]);

            // A circumference of 2 is half a circle of radius 1, centred behind.
            trackable.ShowCylinderPreview(texture, 100, 2, 2);
            vertices = Vertices();
            Assert.Equal(130, vertices.Length);
            // The half circle runs from +x at index 0 through +z at index 64 to −x at the last
            // vertex, 129.
            AssertNear(new Vector3(1, 1, 0), vertices[0]);
            AssertNear(new Vector3(0, 1, 1), vertices[64]);
            AssertNear(new Vector3(-1, 0, 0), vertices[129]);

            // A cone's top rim follows the top circumference, when the mesh is updated or built.
            trackable.ShowCylinderPreview(texture, 100, 2, 1);
            vertices = Vertices();
            // With circumferences 2 and 1 the top vertex lies at radius 0.5 and the bottom one at
            // radius 1, both on +x.
            AssertNear(new Vector3(0.5f, 1, 0), vertices[0]);
            AssertNear(new Vector3(1, 0, 0), vertices[1]);
            trackable.HidePreview();
            // After HidePreview the mesh is built anew; with the values swapped the top rim is at
            // radius 1 and the bottom at 0.5, both starting in front on −z.
            trackable.ShowCylinderPreview(texture, 100, 1, 2);
            vertices = Vertices();
            AssertNear(new Vector3(0, 1, -1), vertices[0]);
            AssertNear(new Vector3(0, 0, -0.5f), vertices[1]);
        }
    }
}
