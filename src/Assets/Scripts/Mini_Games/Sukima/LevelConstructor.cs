/*
 * Builds level hierarchies of level, containers and obstacles, and writes them back out as JSON. A
 * level is either hard-coded or read from a Resources text asset through LevelDescriptor. Each
 * container and obstacle comes from ObstacleConstructor and is subscribed to the shared
 * world-speed stream and to the new GameLevel's OnActiveChanged. The builders do all their work
 * synchronously and return Observable.Return(level), so the level already exists when the call
 * returns. SaveLevelLayout reverses LoadNewLevel by walking the hierarchy and filling the same
 * descriptor classes.
 */
using Newtonsoft.Json;
using System;
using UniRx;
using UnityEngine;

namespace Assets.Scenes.Main.Home.Scenes.Event.MiniGames.Sukima
{
    public static class LevelConstructor
    {
        public static IObservable<GameObject> ConstructNewLevel(string name, Transform parent, IObservable<float> onWorldSpeedChanged, AssetBundle assetBundle)
        {
            // The level is created under parent with zeroed local position and unit scale, so its
            // children are laid out relative to the parent.
            var level = new GameObject(name);
            level.transform.SetParent(parent);
            level.GetComponent<Transform>().localPosition = Vector3.zero;
            level.GetComponent<Transform>().localScale = Vector3.one;

            var gameLevel = level.AddComponent<GameLevel>();
            // This is a fixed test layout: two containers at the origin with no rotation. The
            // first holds one Plank and the second one Circle, each with rotation 5 and no path.
            gameLevel.Containers = new ObstacleContainer[2];

            gameLevel.Containers[0] = ObstacleConstructor.ConstructNewContainer(Vector2.one, Vector3.zero, 0f, level.transform, onWorldSpeedChanged, gameLevel.OnActiveChanged);
            // Writing to Obstacles[0] works because ConstructNewContainer preallocates a one-slot
            // array.
            gameLevel.Containers[0].Obstacles[0] = ObstacleConstructor.ConstructNewObstacle(Obstacle.ObstacleType.Plank, Vector3.zero, null, 5f, gameLevel.Containers[0].transform, onWorldSpeedChanged, gameLevel.OnActiveChanged);

            gameLevel.Containers[1] = ObstacleConstructor.ConstructNewContainer(Vector2.one, Vector3.zero, 0f, level.transform, onWorldSpeedChanged, gameLevel.OnActiveChanged);
            gameLevel.Containers[1].Obstacles[0] = ObstacleConstructor.ConstructNewObstacle(Obstacle.ObstacleType.Circle, Vector3.zero, null, 5f, gameLevel.Containers[1].transform, onWorldSpeedChanged, gameLevel.OnActiveChanged);

            return Observable.Return(level);
        }

        /// <summary>
        /// Resources.Load returns null for a missing asset, and reading .text then throws. The
        /// asset name is resolved relative to a Resources folder.
        /// </summary>
        public static IObservable<GameObject> LoadNewLevel(string name, string asset, Transform parent, IObservable<float> onWorldSpeedChanged)
        {
            var textAsset = Resources.Load<TextAsset>(asset);
            var descriptor = JsonConvert.DeserializeObject<LevelDescriptor>(textAsset.text);

            var level = new GameObject(name);
            level.transform.SetParent(parent);
            level.GetComponent<Transform>().localPosition = Vector3.zero;
            level.GetComponent<Transform>().localScale = Vector3.one;

            var gameLevel = level.AddComponent<GameLevel>();
            // The container count comes straight from the JSON. An empty containers array gives a
            // level with no children.
            gameLevel.Containers = new ObstacleContainer[descriptor.containers.Length];

            for (var i = 0; i < descriptor.containers.Length; i++)
            {
                gameLevel.Containers[i] = ObstacleConstructor.ConstructNewContainer(Vector2.one, new Vector3(descriptor.containers[i].PositionX, descriptor.containers[i].PositionY, descriptor.containers[i].PositionZ), descriptor.containers[i].Rotation, level.transform, onWorldSpeedChanged, gameLevel.OnActiveChanged);
                // This replaces the one-slot array from ConstructNewContainer with one sized to
                // the descriptor.
                gameLevel.Containers[i].Obstacles = new GameObject[descriptor.containers[i].obstacles.Length];

                for (var j = 0; j < descriptor.containers[i].obstacles.Length; j++)
                {
                    // The path length is taken from PathPointsX. The other per-point arrays must
                    // be at least as long, or indexing them throws. For example, 3 X values and 2
                    // SpeedOnExit values fail at k = 2.
                    var path = new PathNavigation.PathPoint[descriptor.containers[i].obstacles[j].PathPointsX.Length];

                    for (var k = 0; k < path.Length; k++)
                    {
                        path[k] = new PathNavigation.PathPoint()
                        {
                            Position = new Vector3(descriptor.containers[i].obstacles[j].PathPointsX[k],
                            descriptor.containers[i].obstacles[j].PathPointsY[k],
                            descriptor.containers[i].obstacles[j].PathPointsZ[k]),
                            SpeedOnExit = descriptor.containers[i].obstacles[j].SpeedOnExit[k],
                            IsSpeedChanger = descriptor.containers[i].obstacles[j].IsSpeedChanger[k],
                            IsResetPoint = descriptor.containers[i].obstacles[j].IsResetPoint[k],
                            TimeDelayOnExit = descriptor.containers[i].obstacles[j].TimeDelayOnExit[k]
                        };
                    }

                    // The int Type is cast straight to the enum: 1 is Circle, 2 is Plank and 3 is
                    // PlankHorizontal. ConstructNewObstacle has no asset for 0 (None). When the
                    // path is non-empty, ConstructNewObstacle places the obstacle at the path's
                    // first point instead of at the stored position.
                    gameLevel.Containers[i].Obstacles[j] = ObstacleConstructor.ConstructNewObstacle((Obstacle.ObstacleType)descriptor.containers[i].obstacles[j].Type,
                        new Vector3(descriptor.containers[i].obstacles[j].PositionX, descriptor.containers[i].obstacles[j].PositionY, descriptor.containers[i].obstacles[j].PositionZ),
                        path,
                        descriptor.containers[i].obstacles[j].Rotation, gameLevel.Containers[i].transform, onWorldSpeedChanged, gameLevel.OnActiveChanged);
                }
            }

            return Observable.Return(level);
        }

        /// <summary>
        /// Each direct child of levelLayout is read as a container and each grandchild as an
        /// obstacle. Containers need a Rotation component. Obstacles need Rotation, Obstacle and a
        /// PathNavigation whose Path is non-null, because Path.Length is read.
        /// </summary>
        public static void SaveLevelLayout(string path, GameObject levelLayout)
        {
            var ld = new LevelDescriptor();
            ld.containers = new ContainerDescriptor[levelLayout.transform.childCount];

            for (var i = 0; i < levelLayout.transform.childCount; i++)
            {
                ld.containers[i] = new ContainerDescriptor();
                ld.containers[i].obstacles = new ObstacleDescriptor[levelLayout.transform.GetChild(i).transform.childCount];
                // The container size is not saved. On load every container is rebuilt with size
                // Vector2.one.
                ld.containers[i].Rotation = levelLayout.transform.GetChild(i).GetComponent<Rotation>().RotationZ;
                ld.containers[i].PositionX = levelLayout.transform.GetChild(i).GetComponent<Transform>().localPosition.x;
                ld.containers[i].PositionY = levelLayout.transform.GetChild(i).GetComponent<Transform>().localPosition.y;
                ld.containers[i].PositionZ = levelLayout.transform.GetChild(i).GetComponent<Transform>().localPosition.z;

                for (var j = 0; j < levelLayout.transform.GetChild(i).transform.childCount; j++)
                {
                    var pathNavigation = levelLayout.transform.GetChild(i).transform.GetChild(j).GetComponent<PathNavigation>();
                    var transform = levelLayout.transform.GetChild(i).transform.GetChild(j);

                    // The path is flattened into parallel arrays, one per PathPoint field. This
                    // matches how LoadNewLevel zips them back together by index.
                    ld.containers[i].obstacles[j] = new ObstacleDescriptor()
                    {
                        PathPointsX = new float[pathNavigation.Path.Length],
                        PathPointsY = new float[pathNavigation.Path.Length],
                        PathPointsZ = new float[pathNavigation.Path.Length],
                        TimeDelayOnExit = new float[pathNavigation.Path.Length],
                        SpeedOnExit = new float[pathNavigation.Path.Length],
                        IsSpeedChanger = new bool[pathNavigation.Path.Length],
                        IsResetPoint = new bool[pathNavigation.Path.Length],
                        Rotation = transform.GetComponent<Rotation>().RotationZ,
                        PositionX = transform.GetComponent<Transform>().localPosition.x,
                        PositionY = transform.GetComponent<Transform>().localPosition.y,
                        PositionZ = transform.GetComponent<Transform>().localPosition.z,
                        Type = (int)transform.GetComponent<Obstacle>().Type
                    };

                    for (var k = 0; k < pathNavigation.Path.Length; k++)
                    {
                        ld.containers[i].obstacles[j].PathPointsX[k] = pathNavigation.Path[k].Position.x;
                        ld.containers[i].obstacles[j].PathPointsY[k] = pathNavigation.Path[k].Position.y;
                        ld.containers[i].obstacles[j].PathPointsZ[k] = pathNavigation.Path[k].Position.z;
                        ld.containers[i].obstacles[j].TimeDelayOnExit[k] = pathNavigation.Path[k].TimeDelayOnExit;
                        ld.containers[i].obstacles[j].SpeedOnExit[k] = pathNavigation.Path[k].SpeedOnExit;
                        ld.containers[i].obstacles[j].IsSpeedChanger[k] = pathNavigation.Path[k].IsSpeedChanger;
                        ld.containers[i].obstacles[j].IsResetPoint[k] = pathNavigation.Path[k].IsResetPoint;
                    }
                }
            }

            // The JSON is written as a single line and overwrites any file already at path.
            var logger = new DataLogger(path);
            logger.WriteLog(stream =>
            {
                stream.WriteLine(JsonConvert.SerializeObject(ld));
            });
        }
    }
}
