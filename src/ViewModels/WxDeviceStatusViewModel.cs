/*
 * Queries and triggers WeChat activation on a device through an HTTP service on port 8888 of the
 * given IP address. RefreshStatusAsync reads the status endpoint and parses the body into a
 * three-state flag, where null means unknown. ActivateAsync calls the activation endpoint and, on
 * success, runs a refresh. IsLoading and IsActivating mark the running operations, and change
 * callbacks re-raise the computed text, colour and enablement properties that depend on them.
 * Failures are reported only through StatusMessage.
 */
using System.Net.Http;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ADBDeviceManager.ViewModels;

public partial class WxDeviceStatusViewModel : ObservableObject
{
    /// <summary>
    /// One client shared by all instances; a request that takes longer than ten seconds is
    /// cancelled and surfaces as an exception that the commands catch.
    /// </summary>
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(10)
    };

    public WxDeviceStatusViewModel(string ipAddress)
    {
        IpAddress = ipAddress;
    }

    public string IpAddress { get; }

    public string ServiceAddress => $"http://{IpAddress}:8888";

    [ObservableProperty]
    private bool? _isWechatActivated;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isActivating;

    [ObservableProperty]
    private string _statusMessage = "点击“刷新状态”查询微信激活状态。";

    public string ActivationStatusText => IsWechatActivated switch
    {
        true => "已激活",
        false => "未激活",
        null => "未查询"
    };

    public string ActivationStatusColor => IsWechatActivated switch
    {
        true => "#20B26B",
        false => "#E59A17",
        null => "#64748B"
    };

    public bool CanRefresh => !IsLoading && !IsActivating;

    public bool CanActivate => !IsLoading && !IsActivating;

    public string ActivateButtonText => IsWechatActivated == true ? "重新激活" : "激活";

    [RelayCommand]
    private async Task RefreshStatusAsync()
    {
        IsLoading = true;
        StatusMessage = "正在查询微信激活状态…";

        try
        {
            using var response = await HttpClient.GetAsync($"{ServiceAddress}/device/isActive");
            var responseText = await response.Content.ReadAsStringAsync();

            // On an HTTP error or an exception, the previous activation flag is kept; only an
            // unreadable body resets it to null.
            if (!response.IsSuccessStatusCode)
            {
                StatusMessage = $"查询失败：HTTP {(int)response.StatusCode} {response.ReasonPhrase}";
                return;
            }

            if (!TryReadActivationStatus(responseText, out var isActive))
            {
                IsWechatActivated = null;
                StatusMessage = $"查询成功，但无法识别接口返回：{responseText}";
                return;
            }

            IsWechatActivated = isActive;
            StatusMessage = isActive ? "微信已激活。" : "微信尚未激活。";
        }
        catch (Exception ex)
        {
            StatusMessage = $"查询失败：{ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ActivateAsync()
    {
        IsActivating = true;
        StatusMessage = "正在发起微信设备激活…";

        try
        {
            using var response = await HttpClient.GetAsync($"{ServiceAddress}/device/activeWxDevice");
            await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                StatusMessage = $"激活失败：HTTP {(int)response.StatusCode} {response.ReasonPhrase}";
                return;
            }

            StatusMessage = "激活请求已发送，正在刷新状态…";
            // The nested refresh toggles IsLoading itself while IsActivating stays true
            // throughout, so CanRefresh and CanActivate stay false until both activation and
            // refresh finish.
            await RefreshStatusAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"激活失败：{ex.Message}";
        }
        finally
        {
            IsActivating = false;
        }
    }

    private static bool TryReadActivationStatus(string content, out bool isActive)
    {
        isActive = false;

        // Plain text is tried first, so a body of "true" or " False " parses directly; anything
        // else is tried as JSON.
        if (bool.TryParse(content.Trim(), out isActive))
        {
            return true;
        }

        try
        {
            using var document = JsonDocument.Parse(content);
            return TryReadBoolean(document.RootElement, out isActive);
        }
        catch (JsonException)
        {
            // Empty or non-JSON bodies end here as unrecognised.
            return false;
        }
    }

    private static bool TryReadBoolean(JsonElement element, out bool value)
    {
        value = false;

        if (element.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            value = element.GetBoolean();
            return true;
        }

        if (element.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        // Only the first property whose name matches, ignoring case, is used. For example,
        // {"code":0,"data":{"isActive":true}} recurses into data and yields true. A matching
        // property that holds a number such as 1 gives false without checking later properties.
        foreach (var property in element.EnumerateObject())
        {
            if (property.Name.Equals("isActive", StringComparison.OrdinalIgnoreCase) ||
                property.Name.Equals("active", StringComparison.OrdinalIgnoreCase) ||
                property.Name.Equals("data", StringComparison.OrdinalIgnoreCase))
            {
                return TryReadBoolean(property.Value, out value);
            }
        }

        return false;
    }

    partial void OnIsWechatActivatedChanged(bool? value)
    {
        OnPropertyChanged(nameof(ActivationStatusText));
        OnPropertyChanged(nameof(ActivationStatusColor));
        OnPropertyChanged(nameof(CanActivate));
        OnPropertyChanged(nameof(ActivateButtonText));
    }

    partial void OnIsLoadingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanRefresh));
        OnPropertyChanged(nameof(CanActivate));
    }

    partial void OnIsActivatingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanRefresh));
        OnPropertyChanged(nameof(CanActivate));
    }
}
