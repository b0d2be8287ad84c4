using Cinemachine;
using UnityEngine;
using Zenject;

namespace Example
{
    /// <summary>What every stage scene holds: its camera rig and the Stage root with its context and stage functions.</summary>
    public static class StageScene
    {
        /// <summary>The main camera with its controller, brain and the virtual camera that follows the target group.</summary>
        public static CameraController Camera(Transform stageRoot, string name = "Main Camera")
        {
            var cameraObject = new GameObject(name, typeof(Camera), typeof(CinemachineBrain), typeof(Animator),
                typeof(UnityEngine.Experimental.Rendering.Universal.PixelPerfectCamera));
            cameraObject.transform.SetParent(stageRoot, false);
            cameraObject.tag = "MainCamera";
            var camera = cameraObject.GetComponent<Camera>();
            camera.orthographic = true;
            camera.orthographicSize = 5f;
            cameraObject.GetComponent<Animator>().enabled = false;
            var group = Ui.Node("TargetGroup", stageRoot).AddComponent<CinemachineTargetGroup>();
            var mainShot = Ui.Node("MainShot", stageRoot).AddComponent<CinemachineVirtualCamera>();
            mainShot.Follow = group.transform;
            return cameraObject.AddComponent<CameraController>()
                .Set("_mainShot", mainShot)
                .Set("targetGroup", group)
                .Set("_camera", camera)
                .Set("weakShakeSource", cameraObject.AddComponent<CinemachineImpulseSource>())
                .Set("mediumShakeSource", cameraObject.AddComponent<CinemachineImpulseSource>());
        }

        /// <summary>
        /// The stage root: its GameObjectContext and spawn point; the stage functions sit on a child, and whatever the
        /// stage's container must inject goes under the root too (StageLoader injects the root's hierarchy).
        /// </summary>
        public static T Root<T>(string name, bool isDesktopStage) where T : StageFunctions
        {
            var root = new GameObject(name);
            var stage = root.AddComponent<Stage>();
            stage.context = root.AddComponent<GameObjectContext>();
            stage.isDesktopStage = isDesktopStage;
            stage.defaultSpawnPoint = new GameObject("SpawnPoint").transform;
            stage.defaultSpawnPoint.SetParent(root.transform, false);
            T functions = new GameObject(typeof(T).Name).AddComponent<T>();
            functions.transform.SetParent(root.transform, false);
            stage.Set("stageFunctions", functions);
            return functions;
        }

        /// <summary>
        /// The stage's music for its scripts' &lt;&lt;ChangeMusic name&gt;&gt;: every background music track of the stage sits
        /// under a YarnMusicCollection, its script name that of its object. A stage without tracks has none.
        /// </summary>
        public static void YarnMusic(UnityEngine.SceneManagement.Scene scene)
        {
            foreach (GameObject sceneRoot in scene.GetRootGameObjects())
            {
                ChangeBackgroundMusic[] tracks = sceneRoot.GetComponentsInChildren<ChangeBackgroundMusic>(true);
                if (sceneRoot.GetComponent<Stage>() == null || tracks.Length == 0) continue;
                Transform collection = Ui.Node("YarnMusic", sceneRoot.transform).AddComponent<YarnMusicCollection>().transform;
                foreach (ChangeBackgroundMusic track in tracks)
                {
                    track.yarnName = track.name;
                    track.transform.SetParent(collection, false);
                }
            }
        }
    }
}
