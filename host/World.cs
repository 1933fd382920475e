// The game's world, made the way the game makes it: its managers, the vanilla prefabs (pieces,
// a lantern, items with the Hammer's piece table, two ships, the player), the sea and the local
// player. Prefabs live under an inactive holder, so none of them wakes up.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SafeHarborHost
{
    /// <summary>
    /// Builds every prefab under an inactive "Prefabs" object, so none of them wakes until an
    /// active copy is made. The prefabs are registered with a ZNetScene, and the items with an
    /// ObjectDB, on a "_GameMain" object that is activated only after all its managers are added. A
    /// sea object is then added, and the local player is spawned 30 m above the origin. Materials,
    /// items, pieces, the hammer's piece table, a lantern and two ships are made through small
    /// builders that share Child, Box and Visual.
    /// </summary>
    internal static class World
    {
        public static Player Load()
        {
            // The ZDO manager is made first, ahead of every object that carries a ZNetView.
            new ZDOMan(1L);
            var prefabs = new GameObject("Prefabs");
            // Children of an inactive holder keep their components, but those components do not
            // run Awake.
            prefabs.SetActive(false);
            var all = new List<GameObject>();

            Material wood = NewMaterial("wood");
            Material stone = NewMaterial("stone");
            Material glass = NewMaterial("lantern_glass");
            // The glass emits the same warm colour (1, 0.8, 0.5) that the lantern's light uses.
            glass.SetColor("_EmissionColor", new Color(1f, 0.8f, 0.5f));
            NewMaterial("darkwood");
            NewMaterial("iron_metal");

            GameObject woodItem = Item(prefabs, "Wood", "Wood");
            GameObject fineWood = Item(prefabs, "FineWood", "Fine wood");
            GameObject iron = Item(prefabs, "Iron", "Iron");

            // Floors are centred 0.1 below their origin, so their top sits at y = 0. Walls and
            // poles are centred at half their height, so they stand on their origin. The stone
            // floor has no cost.
            var pieces = new List<GameObject>
            {
                Piece(prefabs, "piece_woodfloor2x2", "Wood floor 2x2", new Vector3(2f, 0.2f, 2f), new Vector3(0f, -0.1f, 0f), wood, woodItem, 2),
                Piece(prefabs, "piece_stonefloor2x2", "Stone floor 2x2", new Vector3(2f, 0.2f, 2f), new Vector3(0f, -0.1f, 0f), stone, null, 0),
                Piece(prefabs, "piece_woodwall", "Wood wall", new Vector3(2f, 2f, 0.2f), new Vector3(0f, 1f, 0f), wood, woodItem, 2),
                Piece(prefabs, "wood_pole2", "Wood pole 2m", new Vector3(0.2f, 2f, 0.2f), new Vector3(0f, 1f, 0f), wood, woodItem, 1),
                Piece(prefabs, "wood_beam2", "Wood beam 2m", new Vector3(2f, 0.2f, 0.2f), Vector3.zero, wood, woodItem, 1)
            };
            all.AddRange(pieces);

            GameObject hammer = Item(prefabs, "Hammer", "Hammer");
            PieceTable table = hammer.AddComponent<PieceTable>();
            table.m_pieces.AddRange(pieces);
            // The hammer's shared item data points at the table, which links the hammer to these
            // five pieces.
            hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;

            all.Add(Lantern(prefabs, wood, glass));
            // Each hold is given as a name, a width and a height. The VikingShip gets two holds
            // and the Karve gets one.
            all.Add(Ship(prefabs, "VikingShip", new Vector3(4f, 3f, 20f), new[] { ("Small chest", 2, 2), ("Longship storage", 6, 3) }, wood));
            all.Add(Ship(prefabs, "Karve", new Vector3(3f, 2f, 10f), new[] { ("Karve storage", 2, 2) }, wood));
            GameObject playerPrefab = Child(prefabs, "Player");
            playerPrefab.AddComponent<Player>();
            all.Add(playerPrefab);

            var main = new GameObject("_GameMain");
            // The managers are added while the object is inactive. Their Awake runs at
            // SetActive(true), after the prefab and item lists are filled and every manager is
            // present.
            main.SetActive(false);
            main.AddComponent<ZNetScene>().m_prefabs.AddRange(all);
            main.AddComponent<ObjectDB>().m_items.AddRange(new[] { woodItem, fineWood, iron, hammer });
            main.AddComponent<ZNet>();
            main.AddComponent<InventoryGui>();
            main.AddComponent<MessageHud>();
            main.SetActive(true);

            new GameObject("Sea").AddComponent<WaterVolume>();

            // Copies the inactive prefab into an active player 30 m above the origin, then sets it
            // as the local player.
            Player player = Object.Instantiate(playerPrefab.GetComponent<Player>(), new Vector3(0f, 30f, 0f), Quaternion.identity);
            player.SetPlayerID(76561198000000001L);
            Player.m_localPlayer = player;
            return player;
        }

        private static Material NewMaterial(string name) => new Material(Shader.Find("Standard")) { name = name };

        private static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        private static GameObject Item(GameObject prefabs, string name, string label)
        {
            GameObject go = Child(prefabs, name);
            go.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = label;
            return go;
        }

        /// <summary>A box mesh of this size around the centre, with real vertices.</summary>
        private static Mesh Box(Vector3 size, Vector3 center)
        {
            // A primitive cube supplies a unit mesh with real vertices. The cube is destroyed at
            // once so it does not stay in the scene.
            GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Mesh unit = cube.GetComponent<MeshFilter>().sharedMesh;
            Object.DestroyImmediate(cube);
            // Each vertex is scaled, then moved by the centre. For example, size (2, 0.2, 2) and
            // centre (0, -0.1, 0) turn (0.5, 0.5, 0.5) into (1, 0, 1). The triangle indices are
            // reused unchanged.
            var mesh = new Mesh { name = "box", vertices = unit.vertices.Select(v => Vector3.Scale(v, size) + center).ToArray(), triangles = unit.triangles };
            mesh.RecalculateNormals();
            return mesh;
        }

        private static GameObject Visual(GameObject parent, string name, Mesh mesh, Material material)
        {
            GameObject go = Child(parent, name);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
            return go;
        }

        private static GameObject Piece(GameObject prefabs, string name, string label, Vector3 size, Vector3 center,
            Material material, GameObject costItem, int cost)
        {
            GameObject go = Child(prefabs, name);
            go.layer = LayerMask.NameToLayer("piece");
            go.AddComponent<ZNetView>();
            Piece piece = go.AddComponent<Piece>();
            piece.m_name = label;
            if (costItem != null) piece.m_resources = new[] { new Piece.Requirement { m_resItem = costItem.GetComponent<ItemDrop>(), m_amount = cost } };
            go.AddComponent<WearNTear>();
            // The mesh and the collider sit on the child "New", and the collider is given the same
            // size and centre as the mesh.
            GameObject visual = Visual(go, "New", Box(size, center), material);
            BoxCollider box = visual.AddComponent<BoxCollider>();
            box.size = size;
            box.center = center;
            return go;
        }

        // A post with a lantern head on top that holds a light.
        private static GameObject Lantern(GameObject prefabs, Material wood, Material glass)
        {
            GameObject go = Child(prefabs, "item_lantern");
            go.AddComponent<ZNetView>();
            go.AddComponent<Rigidbody>();
            Visual(go, "post", Box(new Vector3(0.1f, 1.2f, 0.1f), new Vector3(0f, 0.6f, 0f)), wood);
            GameObject head = Visual(go, "lantern", Box(new Vector3(0.3f, 0.4f, 0.3f), new Vector3(0f, 1.4f, 0f)), glass);
            // The collider is moved up to the lantern head's height, 1.4, to match the head's
            // mesh.
            head.AddComponent<BoxCollider>().center = new Vector3(0f, 1.4f, 0f);
            GameObject light = Child(go, "light");
            light.transform.localPosition = new Vector3(0f, 1.4f, 0f);
            Light l = light.AddComponent<Light>();
            l.range = 8f;
            l.color = new Color(1f, 0.8f, 0.5f);
            return go;
        }

        // A hull box, a helm with its attach point at the stern, and cargo containers.
        private static GameObject Ship(GameObject prefabs, string name, Vector3 hull, (string, int, int)[] holds, Material wood)
        {
            GameObject go = Child(prefabs, name);
            go.layer = LayerMask.NameToLayer("vehicle");
            go.AddComponent<ZNetView>();
            go.AddComponent<Rigidbody>();
            go.AddComponent<ZSyncTransform>();
            // Ships are given 1000 health.
            go.AddComponent<WearNTear>().m_health = 1000f;
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.size = hull;
            // The hull spans y from -1 to hull.y - 1. For example, the VikingShip's height of 3
            // gives -1 to 2. The visual box uses the same centre.
            box.center = new Vector3(0f, hull.y * 0.5f - 1f, 0f);
            Visual(go, "hull", Box(hull, box.center), wood);

            GameObject helm = Child(go, "ship_controlls");
            // The helm sits at deck height, 40% of the length toward -z. For the VikingShip
            // (length 20) that puts it at z = -8, with the attach point 0.5 above it.
            helm.transform.localPosition = new Vector3(0f, hull.y - 1f, -hull.z * 0.4f);
            GameObject attach = Child(helm, "attachpoint");
            attach.transform.localPosition = new Vector3(0f, 0.5f, 0f);
            ShipControlls controls = helm.AddComponent<ShipControlls>();
            controls.m_attachPoint = attach.transform;
            Ship ship = go.AddComponent<Ship>();
            ship.m_shipControlls = controls;

            for (int i = 0; i < holds.Length; i++)
            {
                GameObject hold = Child(go, "container" + i);
                // Holds step back along z from 0.1 of the length. For example, the VikingShip's
                // holds sit at z = 2 and z = -2.
                hold.transform.localPosition = new Vector3(0f, 0.5f, hull.z * (0.1f - 0.2f * i));
                Container container = hold.AddComponent<Container>();
                (container.m_name, container.m_width, container.m_height) = holds[i];
            }
            return go;
        }
    }
}
