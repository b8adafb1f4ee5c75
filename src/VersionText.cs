/*
 * Shows the tool title with the application version, and rewrites it whenever ModelManager reports
 * a device type. The name common keeps the generic title; any other name puts the type's desc into
 * the title.
 */
using TMPro;
using UnityEngine;

public class VersionText : MonoBehaviour
{
    public TextMeshProUGUI VersionTextLabel;
    void Start()
    {
        VersionTextLabel.text = "PRIVEDEX UPDATE TOOL (VER " + Application.version + ")";

    }
    private void OnEnable()
    {
        Singleton<ModelManager>.Instance.DeviceType.UpdateAction += UpdateDeviceType;
    }
    private void OnDisable()
    {
        Singleton<ModelManager>.Instance.DeviceType.UpdateAction -= UpdateDeviceType;
    }
    private void UpdateDeviceType(ModelManager.DEVICE_TYPE deviceType)
    {
        if (deviceType.name == "common")
        {
            VersionTextLabel.text = "PRIVEDEX UPDATE TOOL (VER " + Application.version + ")";
        }
        else
        {
            VersionTextLabel.text = "PRIVEDEX Tool For " + deviceType.desc + " (VER " + Application.version + ")";
        }
    }
}
