namespace MelroZo.WebFilter.Contracts;

public sealed class RemoteMouseEvent
{
    public string Type { get; set; } = "move";
    public double X { get; set; }
    public double Y { get; set; }
    public bool Down { get; set; }
    public int WheelDelta { get; set; }
}

public sealed class RemoteKeyEvent
{
    public int VirtualKey { get; set; }
    public bool Down { get; set; }
}

public sealed class RemoteFileInfo
{
    public string Name { get; set; } = "";
    public string RelativePath { get; set; } = "";
    public long Size { get; set; }
    public bool IsDirectory { get; set; }
}

public sealed class RemoteSessionStatusDto
{
    public long ComputerId { get; set; }
    public bool AgentOnline { get; set; }
    public bool ViewerConnected { get; set; }
    public string? Message { get; set; }
}

/// <summary>
/// Uzak oturumda panoya kopyalanan dosyaların parçalar halinde hazır olduğunu duyurur.
/// </summary>
public sealed class RemoteClipboardFilesReady
{
    public string BatchId { get; set; } = "";
    public List<string> Roots { get; set; } = new();
    public List<string> Parts { get; set; } = new();
    public int ExpectedParts { get; set; }
    public long TotalBytes { get; set; }
}

/// <summary>JPEG akışı kalitesi.</summary>
public sealed class RemoteStreamQuality
{
    /// <summary>1 (en düşük) - 100 (en yüksek).</summary>
    public int JpegQuality { get; set; } = 85;
    /// <summary>Kare genişliği. Daha düşük değer → daha az byte.</summary>
    public int MaxWidth { get; set; } = 1920;
    /// <summary>Saniyede kare sayısı.</summary>
    public int Fps { get; set; } = 15;

    public static RemoteStreamQuality Low { get; } = new() { JpegQuality = 45, MaxWidth = 1024, Fps = 8 };
    public static RemoteStreamQuality Medium { get; } = new() { JpegQuality = 60, MaxWidth = 1280, Fps = 10 };
    public static RemoteStreamQuality High { get; } = new() { JpegQuality = 70, MaxWidth = 1600, Fps = 12 };
    public static RemoteStreamQuality Ultra { get; } = new() { JpegQuality = 80, MaxWidth = 1920, Fps = 14 };
}
