/*
 * Creates obstacle containers and obstacle instances and connects them to the level's world-speed
 * and active streams. Containers are new GameObjects with RectTransform, Rotation and
 * ObstacleContainer. Obstacles are prefabs loaded from Resources by type, and the prefab must
 * carry PathNavigation, Rotation, TextureRandomizer and CollisionEffectController. Each
 * subscription is added to its GameObject, so it ends when that object is destroyed.
 */
using System.Collections.Generic;
using UniRx;
using UnityEngine;

namespace Assets.Scenes.Main.Home.Scenes.Event.MiniGames.Sukima
{
    public static class ObstacleConstructor
    {
        /// <summary>
        /// Only these three types have prefabs. Passing None to ConstructNewObstacle throws
        /// KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<Obstacle.ObstacleType, string> obstacleAssets = new Dictionary<Obstacle.ObstacleType, string>()
        {
            { Obstacle.ObstacleType.Circle, "Obstacles/Circle" },
            { Obstacle.ObstacleType.Plank, "Obstacles/Plank" },
            { Obstacle.ObstacleType.PlankHorizontal, "Obstacles/PlankHorizontal" }
        };

        public static ObstacleContainer ConstructNewContainer(Vector2 size, Vector3 position, float rotation, Transform parent, IObservable<float> onWorldSpeedChanged, IObservable<bool> onActiveChanged)
        {
            // The container's Rotation component is driven by the same world-speed and active
            // streams as its obstacles.
            var container = new GameObject("ObstacleContainer", typeof(RectTransform), typeof(Rotation), typeof(ObstacleContainer));
            container.GetComponent<RectTransform>().sizeDelta = size;
            container.transform.SetParent(parent.transform);
            container.GetComponent<Transform>().localPosition = position;
            container.GetComponent<Transform>().localScale = Vector3.one;
            // A one-slot array is preallocated. ConstructNewLevel fills slot 0, and LoadNewLevel
            // replaces the array.
            container.GetComponent<ObstacleContainer>().Obstacles = new GameObject[1];
            container.GetComponent<Rotation>().RotationZ = rotation;

            // Every value pushed on the shared stream is copied into the container's Rotation.
            onWorldSpeedChanged.Subscribe(speed =>
            {
                container.GetComponent<Rotation>().WorldSpeed = speed;
            }).AddTo(container);

            onActiveChanged.Subscribe(flag =>
            {
                container.GetComponent<Rotation>().IsActive = flag;
            }).AddTo(container);

            return container.GetComponent<ObstacleContainer>();
        }

        public static GameObject ConstructNewObstacle(Obstacle.ObstacleType type, Vector3 position, PathNavigation.PathPoint[] path, float rotation, Transform parent, IObservable<float> onWorldSpeedChanged, IObservable<bool> onActiveChanged)
        {
            // The prefab is instantiated under parent. The as-cast gives null if the loaded asset
            // is not a GameObject.
            var obstacle = Object.Instantiate(Resources.Load(obstacleAssets[type]), parent) as GameObject;

            // A non-empty path overrides position with the first path point. The position argument
            // is used only when the path is null or empty.
            if (path != null && path.Length > 0)
            {
                obstacle.GetComponent<Transform>().localPosition = path[0].Position;
            }
            else
            {
                obstacle.GetComponent<Transform>().localPosition = position;
            }

            obstacle.GetComponent<Transform>().localScale = Vector3.one;
            // A null path is stored as is. This is the case for obstacles built by
            // ConstructNewLevel.
            obstacle.GetComponent<PathNavigation>().Path = path;
            obstacle.GetComponent<Rotation>().RotationZ = rotation;

            // One subscription feeds the speed to both PathNavigation and Rotation, so they move
            // and turn on the same world speed.
            onWorldSpeedChanged.Subscribe(speed =>
            {
                obstacle.GetComponent<PathNavigation>().WorldSpeed = speed;
                obstacle.GetComponent<Rotation>().WorldSpeed = speed;
            }).AddTo(obstacle);

            onActiveChanged.Subscribe(flag =>
            {
                obstacle.GetComponent<PathNavigation>().IsActive = flag;
                obstacle.GetComponent<Rotation>().IsActive = flag;
            }).AddTo(obstacle);

            // Textures are assigned before Initialize is called, so Initialize runs with them
            // already set.
            obstacle.GetComponent<TextureRandomizer>().Textures = GetObstacleTextures(type);
            obstacle.GetComponent<TextureRandomizer>().Initialize();
            // Every obstacle gets the same hit-effect prefab, which CollisionEffectController
            // spawns on contact.
            obstacle.GetComponent<CollisionEffectController>().EffectPrefab = Resources.Load<GameObject>("GameAssets/fire_hit");
            return obstacle;
        }

        /// <summary>
        /// Returns the texture set for a type. Circle gets five gem textures, Plank and
        /// PlankHorizontal share the same four, and None or any unlisted value gets null.
        /// </summary>
        private static Texture2D[] GetObstacleTextures(Obstacle.ObstacleType type)
        {
            Texture2D[] ret = null;

            switch (type)
            {
                case Obstacle.ObstacleType.None:
                    return ret;

                case Obstacle.ObstacleType.Circle:
                    ret = new Texture2D[5];
                    ret[0] = Resources.Load<Texture2D>("GameAssets/GemRed");
                    ret[1] = Resources.Load<Texture2D>("GameAssets/GemGreen");
                    ret[2] = Resources.Load<Texture2D>("GameAssets/GemBlue");
                    ret[3] = Resources.Load<Texture2D>("GameAssets/GemYellow");
                    ret[4] = Resources.Load<Texture2D>("GameAssets/GemViolet");
                    return ret;

                case Obstacle.ObstacleType.Plank:
                    ret = new Texture2D[4];
                    ret[0] = Resources.Load<Texture2D>("GameAssets/Sword");
                    ret[1] = Resources.Load<Texture2D>("GameAssets/Fish");
                    ret[2] = Resources.Load<Texture2D>("GameAssets/Sakana");
                    ret[3] = Resources.Load<Texture2D>("GameAssets/Corn");
                    return ret;

                case Obstacle.ObstacleType.PlankHorizontal:
                    ret = new Texture2D[4];
                    ret[0] = Resources.Load<Texture2D>("GameAssets/Sword");
                    ret[1] = Resources.Load<Texture2D>("GameAssets/Fish");
                    ret[2] = Resources.Load<Texture2D>("GameAssets/Sakana");
                    ret[3] = Resources.Load<Texture2D>("GameAssets/Corn");
                    return ret;
                default:
                    return ret;
            }
        }
    }
}
