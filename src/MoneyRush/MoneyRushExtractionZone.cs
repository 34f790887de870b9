/*
 * Builds a team's extraction zone in the scene and, while a session has authority, hands any
 * valuable inside it to the session as a deposit for that team. Create makes the whole object at
 * once: a trigger box with a kinematic rigidbody, coloured cube visuals, a floating label and a
 * spot light. It stores the team on the added component. OnTriggerStay later reads that team for
 * every deposit attempt.
 */
using UnityEngine;

namespace JalvoLia.MoneyRush;

internal sealed class MoneyRushExtractionZone : MonoBehaviour
{
    private MoneyRushTeam _team;

    internal static GameObject Create(MoneyRushTeam team, Vector3 floorPosition, Vector3 lookAt)
    {
        GameObject zone = new("MoneyRush_" + team + "_Extraction");
        zone.transform.position = floorPosition;
        // The y difference is dropped, so the zone only turns about the vertical axis to face
        // lookAt.
        zone.transform.rotation = Quaternion.LookRotation(
            new Vector3(lookAt.x - floorPosition.x, 0, lookAt.z - floorPosition.z),
            Vector3.up);
        MoneyRushExtractionZone controller = zone.AddComponent<MoneyRushExtractionZone>();
        controller._team = team;

        // The trigger spans 4.2 by 4.2 and reaches from floor level up to 1.8, since its 1.8
        // height is centred at y 0.9.
        BoxCollider collider = zone.AddComponent<BoxCollider>();
        collider.isTrigger = true;
        collider.size = new Vector3(4.2f, 1.8f, 4.2f);
        collider.center = new Vector3(0, 0.9f, 0);
        // The kinematic, gravity-free body lets Unity report trigger events while keeping the zone
        // fixed in place.
        Rigidbody body = zone.AddComponent<Rigidbody>();
        body.isKinematic = true;
        body.useGravity = false;

        Color color = team == MoneyRushTeam.Red
            ? new Color(1.0f, 0.08f, 0.08f)
            : new Color(0.08f, 0.35f, 1.0f);
        CreateVisual(zone.transform, "DeliveryPlatform", new Vector3(0, 0.05f, 0),
            new Vector3(4.2f, 0.1f, 4.2f), color);
        // Both loops take only -1 and 1, which places four beacon posts at (±1.9, ±1.9), just
        // inside the platform's 2.1 half-width.
        for (int side = -1; side <= 1; side += 2)
        {
            for (int forward = -1; forward <= 1; forward += 2)
            {
                CreateVisual(zone.transform, "TeamBeacon",
                    new Vector3(side * 1.9f, 1.05f, forward * 1.9f),
                    new Vector3(0.12f, 2f, 0.12f), color);
            }
        }

        GameObject sign = new("TeamSign");
        sign.transform.SetParent(zone.transform, false);
        sign.transform.localPosition = new Vector3(0, 2.2f, 0);
        sign.transform.rotation = Quaternion.LookRotation(
            new Vector3(lookAt.x - floorPosition.x, 0, lookAt.z - floorPosition.z),
            Vector3.up);
        TextMesh text = sign.AddComponent<TextMesh>();
        text.text = team == MoneyRushTeam.Red ? "RED EXTRACTION" : "BLUE EXTRACTION";
        text.anchor = TextAnchor.MiddleCenter;
        text.alignment = TextAlignment.Center;
        text.fontSize = 48;
        text.characterSize = 0.12f;
        text.color = color;

        GameObject lightObj = new("TeamLight");
        lightObj.transform.SetParent(zone.transform, false);
        lightObj.transform.localPosition = new Vector3(0, 2.0f, 0);
        Light light = lightObj.AddComponent<Light>();
        light.type = LightType.Spot;
        light.color = color;
        light.intensity = 2.3f;
        light.range = 12.0f;
        return zone;
    }

    private static void CreateVisual(
        Transform parent,
        string name,
        Vector3 position,
        Vector3 scale,
        Color color)
    {
        GameObject visual = GameObject.CreatePrimitive(PrimitiveType.Cube);
        visual.name = name;
        visual.transform.SetParent(parent, false);
        visual.transform.localPosition = position;
        visual.transform.localScale = scale;
        // The primitive's own collider is removed, so the zone's trigger box is the only collider
        // the zone adds.
        Collider collider = visual.GetComponent<Collider>();
        if (collider != null)
        {
            Destroy(collider);
        }

        Renderer renderer = visual.GetComponent<Renderer>();
        if (renderer != null)
        {
            // Falls back to Unlit/Color when Standard is missing; if neither is found, the default
            // material keeps it and is just tinted.
            Shader shader = Shader.Find("Standard") ?? Shader.Find("Unlit/Color");
            if (shader != null)
            {
                renderer.material = new Material(shader);
            }

            renderer.material.color = color;
        }
    }

    /// <summary>
    /// Runs every physics step while a collider overlaps, so deposits are retried each step. Only
    /// the authoritative side acts, and parent lookup finds valuables whose collider sits on a
    /// child object.
    /// </summary>
    private void OnTriggerStay(Collider other)
    {
        if (!MoneyRushSession.HasAuthority)
        {
            return;
        }
        ValuableObject valuable = other != null
            ? other.GetComponentInParent<ValuableObject>()
            : null;
        if (valuable != null)
        {
            MoneyRushSession.Instance?.TryDeposit(_team, valuable);
        }
    }
}
