/*
 * Animates a worker unit with body, tool and cargo child parts driven from its entity state. The
 * constructor hides the unit's own renderer, builds the parts with tool and cargo under the body,
 * and fixes per-faction rest offsets. Each Draw then rewrites only local transforms, tool
 * visibility and the cargo mesh, so WorldBounds and MiningOrigin reflect the last drawn pose.
 */
using Strategy.Core;
using UnityEngine;

namespace Strategy.Client;

/// <summary>
/// Builds the stable per-worker mesh hierarchy once, then changes only torso,
/// tool and cargo transforms according to authoritative entity state. This keeps
/// animation cheap while the bodies themselves remain individually selectable.
/// </summary>
public sealed class WorkerVisual
{
    private readonly Transform body;
    private readonly Transform tool;
    private readonly Transform cargo;
    /// <summary>
    /// Per-faction rest offsets; Draw resets the tool and cargo to these before adding motion.
    /// </summary>
    private readonly Vector3 toolRest;
    private readonly Vector3 cargoRest;
    private readonly Vector3 toolTip;
    private readonly Faction faction;
    private readonly MeshRenderer bodyRenderer;
    private readonly MeshRenderer toolRenderer;
    private readonly MeshRenderer cargoRenderer;
    private readonly Mesh mineralMesh;
    private readonly Mesh gasMesh;
    private readonly MeshFilter cargoFilter;

    public bool IsCarrying => cargo.gameObject.activeSelf;

    public Vector3 MiningOrigin => tool.TransformPoint(toolTip);

    public Bounds WorldBounds
    {
        get
        {
            // Starts from the body and adds only parts currently shown, so a hidden Mire tool or
            // empty hands do not widen the box.
            var bounds = bodyRenderer.bounds;
            if (tool.gameObject.activeSelf) bounds.Encapsulate(toolRenderer.bounds);
            if (IsCarrying) bounds.Encapsulate(cargoRenderer.bounds);
            return bounds;
        }
    }

    /// <summary>
    /// A worker counts as working only while gathering with a positive tick count; a gather order
    /// with zero ticks still draws the idle pose.
    /// </summary>
    public static bool Working(EntityState entity) =>
        entity.Order == OrderKind.Gather && entity.WorkTicks > 0;

    public WorkerVisual(GameObject unit, Faction faction, Mesh bodyMesh, Mesh toolMesh,
        Mesh cargoMesh, Material material, Mesh gasMesh = null)
    {
        this.faction = faction;
        // The unit's own render component is disabled; the animated parts draw it instead.
        unit.GetComponent<MeshRenderer>().enabled = false;
        body = Part("Animated worker body", unit.transform, bodyMesh, material);
        // Tool and cargo hang off the body, not the unit, so they inherit its tilt, bob and
        // squash.
        tool = Part("Mining tool", body, toolMesh, material);
        cargo = Part("Visible mineral cargo", body, cargoMesh, material);
        bodyRenderer = body.GetComponent<MeshRenderer>();
        toolRenderer = tool.GetComponent<MeshRenderer>();
        cargoRenderer = cargo.GetComponent<MeshRenderer>();
        mineralMesh = cargoMesh;
        // Without a separate gas mesh, gas cargo reuses the mineral mesh.
        this.gasMesh = gasMesh ?? cargoMesh;
        cargoFilter = cargo.GetComponent<MeshFilter>();
        toolRest = faction switch
        {
            Faction.Aegis => new Vector3(0.35f, 0.7f, 0f),
            Faction.Frontier => new Vector3(0.35f, 0.65f, -0.24f),
            _ => new Vector3(0f, 0.43f, -0.38f),
        };
        toolTip = faction == Faction.Aegis ? new Vector3(0f, 0.74f, 0f) : new Vector3(0f, 0f, -0.48f);
        cargoRest = faction switch
        {
            Faction.Aegis => new Vector3(0f, 1.5f, 0.2f),
            Faction.Frontier => new Vector3(0f, 1.18f, 0.3f),
            _ => new Vector3(0f, 0.86f, 0.14f),
        };
        tool.localPosition = toolRest;
        cargo.localPosition = cargoRest;
        // Cargo starts hidden; Draw shows it once the entity carries anything.
        cargo.gameObject.SetActive(false);
    }

    private static Transform Part(string name, Transform parent, Mesh mesh, Material material)
    {
        var gameObject = new GameObject(name);
        gameObject.transform.SetParent(parent, false);
        gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        gameObject.AddComponent<MeshRenderer>().sharedMaterial = material;
        return gameObject.transform;
    }

    public void Draw(EntityState entity, float simulationSeconds, bool moving)
    {
        var working = Working(entity);
        // The id offset desynchronises workers: id 1 at time 0 starts 0.137 of a cycle ahead,
        // about 0.86 radians.
        var phase = (simulationSeconds + entity.Id * 0.137f) * Mathf.PI * 2f;
        // wave runs from 0 to 1, cycling three times per simulated second for Frontier and 1.5
        // times otherwise.
        var wave = 0.5f + 0.5f * Mathf.Sin(phase * (faction == Faction.Frontier ? 3f : 1.5f));
        var swing = moving ? Mathf.Sin(phase * 2f) : 0f;
        body.localPosition = new Vector3(0f, moving ? 0.025f * Mathf.Abs(swing) : 0f, 0f);
        // Working Aegis and Frontier bodies pitch between -5 and -12 degrees; Mire stays upright
        // and squashes instead.
        body.localRotation = Quaternion.Euler(working
            ? faction == Faction.Mire ? 0f : -5f - 7f * wave
            : 0f, 0f, 0f);
        body.localScale = working && faction == Faction.Mire
            ? new Vector3(1f + 0.035f * wave, 1f - 0.08f * wave, 1f + 0.06f * wave)
            : Vector3.one;
        // The Mire tool appears only while working; other factions always show theirs.
        tool.gameObject.SetActive(faction != Faction.Mire || working);
        // Reset every frame so a working pose does not linger after gathering stops.
        tool.localPosition = toolRest;
        tool.localRotation = Quaternion.identity;
        tool.localScale = Vector3.one;
        if (working)
        {
            if (faction == Faction.Frontier)
            {
                // A repeated hammer blow: quick downward thrust and snap back.
                tool.localPosition = toolRest + new Vector3(0f, 0.015f * Mathf.Sin(phase * 12f), -0.17f * wave);
                tool.localRotation = Quaternion.Euler(-8f * wave, 0f, 4f * Mathf.Sin(phase * 12f));
            }
            else if (faction == Faction.Aegis)
            {
                tool.localRotation = Quaternion.Euler(-20f - 25f * wave, 0f, -8f);
            }
            else
            {
                tool.localScale = new Vector3(1f, 1f, 1f + 0.4f * wave);
                tool.localRotation = Quaternion.Euler(6f * Mathf.Sin(phase * 1.5f), 0f, 0f);
            }
        }
        cargo.gameObject.SetActive(entity.Cargo > 0);
        if (entity.Cargo > 0)
        {
            cargoFilter.sharedMesh = entity.CargoKind == ResourceKind.Gas ? gasMesh : mineralMesh;
            // Cargo 4 gives amount 0.5 and scale 0.9; 8 or more caps at full scale 1.
            var amount = Mathf.Clamp01(entity.Cargo / 8f);
            cargo.localPosition = cargoRest + new Vector3(
                0f,
                faction == Faction.Aegis ? 0.07f * Mathf.Sin(phase) : 0.025f * swing,
                0f);
            // Aegis cargo spins 35 degrees per simulated second; Frontier cargo rocks with the
            // walking swing.
            cargo.localRotation = Quaternion.Euler(0f,
                faction == Faction.Aegis ? simulationSeconds * 35f : 0f,
                faction == Faction.Frontier ? swing * 3f : 0f);
            cargo.localScale = Vector3.one * (0.8f + 0.2f * amount);
        }
    }
}
