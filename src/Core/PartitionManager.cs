/*
 * Finds a drive and folder for the tool's working data and, when space runs short, makes room with
 * Windows PowerShell storage cmdlets run in a hidden child process. EnsureSpace is the entry
 * point. It keeps a non-system drive that already has enough free space, otherwise grows that
 * partition in place, and otherwise shrinks the system partition and asks the shrink script for a
 * usable drive letter. Each script reports through tagged output lines that RunPowerShell collects
 * and passes on line by line, and the C# side turns them into progress text or an error message.
 * The class keeps no state beyond constants; it reads drives and disks fresh on every call.
 */
using System;
using System.IO;
using System.Linq;

namespace ReinstallTool.Core
{
    /// <summary>
    /// 工作盘自动化：没有合适的非系统盘时，从系统盘压缩出一部分给程序当工作盘。
    /// 全部走 Windows 自带的 PowerShell 存储命令。
    /// </summary>
    public static class PartitionManager
    {
        /// <summary>从系统盘压缩时最少压出这么多 GB。</summary>
        public const long MinFreeGb = 12;

        /// <summary>
        /// Binary gigabyte used for every GB conversion; integer division by it truncates, so 12.9
        /// GiB free is reported as 12.
        /// </summary>
        private const long GiB = 1024L * 1024 * 1024;

        /// <summary>Windows 安装所在的系统盘根路径。</summary>
        public static string SystemDrive
        {
            get
            {
                // The system drive is derived from the Windows folder's path, and C:\ is used only
                // when GetPathRoot gives null.
                string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                return Path.GetPathRoot(windows) ?? "C:\\";
            }
        }

        /// <summary>判断某个挂载根是不是系统盘（compare 不分大小写、忽略末尾斜杠）。</summary>
        public static bool IsSystemRoot(string root)
        {
            if (string.IsNullOrWhiteSpace(root)) return false;
            // Both sides are cut to a bare letter, so "c:", "C:\" and "C:\ReinstallTool" all match
            // a system drive of "C:\": "c:\x" → root "c:\" → "c".
            string a = (Path.GetPathRoot(root) ?? root).TrimEnd('\\').TrimEnd(':');
            string b = SystemDrive.TrimEnd('\\').TrimEnd(':');
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>是否有可用的非系统盘。</summary>
        public static bool HasUsableDrive()
        {
            // True means at least one ready fixed non-system drive exists, whatever its free
            // space.
            return FindUsableDriveLetter() != null;
        }

        /// <summary>
        /// 找一块可用的非系统盘（已就绪的固定盘，排除系统盘）。
        /// 优先返回**剩余空间最大**的那块，而不是盘符最靠前的那块。
        /// </summary>
        public static string FindUsableDriveLetter()
        {
            // The first item of the sorted sequence is the drive with the most free space,
            // returned like "E:" without the trailing backslash; null when no drive qualifies.
            foreach (DriveInfo d in EnumerateUsableDrives())
                return d.Name.TrimEnd('\\');
            return null;
        }

        private static System.Collections.Generic.IEnumerable<DriveInfo> EnumerateUsableDrives()
        {
            string sys = SystemDrive.TrimEnd('\\');
            // Only ready fixed drives other than the system drive pass the filter, so removable,
            // optical and network drives never qualify.
            return DriveInfo.GetDrives()
                .Where(x => x.IsReady && x.DriveType == DriveType.Fixed
                    && !x.Name.TrimEnd('\\').Equals(sys, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(x => x.AvailableFreeSpace);
        }

        /// <summary>找一个空闲的盘符（从 D: 起找）。</summary>
        public static char? FindFreeDriveLetter()
        {
            // Every mounted drive's letter counts as used, ready or not, so an empty optical
            // drive's letter is never offered.
            var used = new System.Collections.Generic.HashSet<char>();
            foreach (DriveInfo d in DriveInfo.GetDrives())
                if (!string.IsNullOrEmpty(d.Name)) used.Add(char.ToUpperInvariant(d.Name[0]));

            // A, B and C are never candidates; null when D through Z are all taken.
            const string candidates = "DEFGHIJKLMNOPQRSTUVWXYZ";
            foreach (char c in candidates)
                if (!used.Contains(c)) return c;
            return null;
        }

        /// <summary>剩余空间（字节），拿不到就返回 0。</summary>
        public static long FreeOf(string root)
        {
            // Any exception, such as a bad path or a drive that is not ready, gives 0, which
            // callers treat as too little space rather than as an error.
            try { return new DriveInfo(root).AvailableFreeSpace; }
            catch { return 0; }
        }

        /// <summary>某个盘符上的工作目录路径。</summary>
        public static string WorkRootOn(string letter)
        {
            // "E", "E:", "E:\" and padded forms all give the same path: " e:\ " → "e:\" → "e:" →
            // "e" → "e:\ReinstallTool".
            string l = letter.Trim().TrimEnd('\\');
            if (l.EndsWith(":")) l = l.Substring(0, l.Length - 1);
            return l + ":\\ReinstallTool";
        }

        /// <summary>
        /// 确保工作目录所在盘至少有 needBytes 的空间。
        /// 工作盘在非系统盘且空间够时返回原路径；不够先尝试无损扩展该分区，
        /// 还不行就压缩系统盘建新工作盘，再不行抛异常并把能选的方案写进去。
        /// </summary>
        public static string EnsureSpace(string workRoot, long needBytes, Action<string> progress = null)
        {
            // A null workRoot falls back to the system drive, which then skips both early exits
            // below and goes straight to shrinking.
            string driveRoot = Path.GetPathRoot(workRoot) ?? SystemDrive;

            // 非系统盘上空间够：直接用。
            if (!IsSystemRoot(driveRoot) && FreeOf(driveRoot) >= needBytes) return workRoot;

            // 非系统盘上不够 → 无损扩展该分区。
            if (!IsSystemRoot(driveRoot) && TryExtendPartition(driveRoot, needBytes, progress))
            {
                // An extension that succeeds still counts only if free space now reaches
                // needBytes; otherwise control falls through to the shrink path.
                if (FreeOf(driveRoot) >= needBytes) return workRoot;
            }

            // 想要压缩的量：得腾出 needBytes，再多留 2 GB 作余量。
            long shrinkGb = Math.Max(MinFreeGb, (needBytes + 2L * GiB) / GiB);
            // progress is optional, and every call into it is null-guarded.
            if (progress != null)
                progress(string.Format(
                    "正在为工作盘腾空间：从系统盘压缩 {0} GB（共 4 步，请勿关闭窗口）…", shrinkGb));

            // 压缩系统盘 → 腾出空闲区 → 建盘符 → 格式化 NTFS。成功则工作盘建在新分区上。
            string letter, error;
            // The size is shrinkGb from above: a need of 20 GiB gives (20 + 2) = 22 GB, and a need
            // of 5 GiB gives 7, raised to 12 by MinFreeGb.
            if (TryShrinkAndCreate(shrinkGb, progress, out letter, out error))
            {
                // The letter may belong to a reused old partition, a merged existing work volume
                // or a new one, so free space is checked again: a reused partition only has to
                // reach MinFreeGb, which can be below needBytes.
                string newRoot = WorkRootOn(letter);
                if (FreeOf(newRoot) >= needBytes) { if (progress != null) progress("工作盘已就绪：" + newRoot); return newRoot; }
                // Replacing error makes the exception below state the actual shortfall instead of
                // an empty reason.
                error = "腾出来的空间仍不够：" + newRoot + " 只有 " + (FreeOf(newRoot) / GiB)
                      + " GB，需要 " + (needBytes / GiB) + " GB";
            }

            // 真的都不行：把失败原因说透，别报一个不知所以的异常。
            throw new InvalidOperationException(
                "磁盘空间不足，且无法自动扩容。\n\n"
              + "需要约 " + (needBytes / GiB) + " GB 可用空间，"
              + driveRoot + " 当前只剩 " + (FreeOf(driveRoot) / GiB) + " GB。\n\n"
              + (string.IsNullOrWhiteSpace(error) ? "" : "失败原因：" + error + "\n\n")
              + "可选做法：\n"
              + "· 用磁盘管理把工作分区向右扩到紧邻的未分配空间，或清理该盘旧文件；\n"
              + "· 接入一块剩余空间 ≥ " + shrinkGb + " GB 的移动硬盘后再运行；\n"
              + "· 系统盘碎片过多时先做一次磁盘碎片整理，再重试自动扩盘。");
        }

        /// <summary>
        /// 判断系统盘到底还能压多少，并把这条信息说给用户听。
        ///
        ///  ① 压缩前先询问系统可压余量，压不动直接报「最多还能压 X GB」；
        ///  ②③ 工作盘是**复用磁盘上已有的空白分区**（紧挨在系统盘后面的那块）：
        ///     磁盘上若残留着以前失败后留下来的空白分区，优先格式化成工作盘复用，**不再继续压缩系统盘**；
        ///  ④ 每一步（压缩 → 建分区 → 格式化）都把进度报给界面，不再一片空白地等。
        /// </summary>
        private static bool TryShrinkAndCreate(long gb, Action<string> progress, out string letter, out string error)
        {
            // Both out values start empty, so callers never receive null from them.
            letter = "";
            error = "";
            try
            {
                // For example, 22 GB becomes 22 × 1073741824 = 23622320128 bytes.
                long wantBytes = gb * GiB;
                long minKeepBytes = MinFreeGb * GiB;          // 可复用的残留分区至少要有 12 GB
                // The letter is picked before the script runs and is passed into it for the reuse
                // and new-partition paths; if none is free, the disk is not touched at all.
                char? freeLetter = FindFreeDriveLetter();
                if (freeLetter == null) { error = "没有可用的盘符可以分配给新分区"; return false; }

                // Placeholders are {0} the minimum reuse size in bytes, {1} and {3} the same free
                // letter, {2} the bytes to shrink and {4} the system drive letter. Doubled braces
                // are PowerShell blocks.
                string script = string.Format(@"
$ErrorActionPreference = 'Stop'
try {{
  if (-not (Get-Command Resize-Partition -ErrorAction SilentlyContinue)) {{ Write-Output 'ERR:no-storage-module'; exit 9 }}
  $p  = Get-Partition -DriveLetter {4}
  $dn = $p.DiskNumber
  $pn = $p.PartitionNumber
  $origSize = $p.Size

  # 第 0 步：以前的失败留下过什么，先看能不能直接用。
  # 系统盘后面紧邻、没有盘符、空间够用的分区，就是历次「压缩了系统盘、却没建成工作盘」的残留，
  # 直接把它格式化成 NTFS 拿来用：既不重复压缩系统盘，也不再往磁盘上叠一个新分区。
  # 只认「紧挨着系统盘尾部」的那一个，不碰更远处用户自己的分区。
  Write-Output 'STEP:0'
  $reuse = Get-Partition -DiskNumber $dn |
           Where-Object {{ $_.PartitionNumber -ne $pn -and -not $_.DriveLetter -and $_.Offset -eq ($p.Offset + $p.Size) -and $_.Size -ge {0} }} |
           Select-Object -First 1
  if ($reuse) {{
    $rl = '{1}'
    try {{
      # 先格式化、后给盘符：反序会在这个窗口里让资源管理器弹「需要格式化」框
      Get-Partition -DiskNumber $dn -PartitionNumber $reuse.PartitionNumber | Get-Volume |
        Format-Volume -FileSystem NTFS -NewFileSystemLabel 'ReinstallTool' -Confirm:$false -Force | Out-Null
      Set-Partition -DiskNumber $dn -PartitionNumber $reuse.PartitionNumber -NewDriveLetter $rl | Out-Null
      for ($i = 0; $i -lt 240; $i++) {{
        Start-Sleep -Milliseconds 500
        if ($i % 10 -eq 0) {{ Write-Output ('WAIT:' + [int]($i / 2)) }}
        $v = Get-Volume -DriveLetter $rl -ErrorAction SilentlyContinue
        if ($v -and $v.FileSystem -eq 'NTFS') {{ Write-Output ('REUSE:' + $rl); exit 0 }}
      }}
    }} catch {{ }}
    # 没成功就把刚挂上的盘符撤掉，别留一个半吊子
    try {{ Remove-PartitionAccessPath -DiskNumber $dn -PartitionNumber $reuse.PartitionNumber -AccessPath ($rl + ':') -ErrorAction SilentlyContinue }} catch {{ }}
  }}

  # 压缩前先问清楚系统盘到底还能压多少。压不动时 Windows 只回一句英文「Size Not Supported」，
  # 客户看不懂；自己先算出来，直接报成「最多还能腾多少 GB」。
  $sup = Get-PartitionSupportedSize -DiskNumber $dn -PartitionNumber $pn
  $target = $origSize - {2}
  if ($target -lt $sup.SizeMin) {{
    Write-Output ('ERR:shrink-limit:' + [int](($origSize - $sup.SizeMin) / 1GB))
    exit 3
  }}
  Write-Output 'STEP:1'
  Resize-Partition -DiskNumber $dn -PartitionNumber $pn -Size $target
  $gapStart = $p.Offset + $target
  $gapBytes = $origSize - $target
  Write-Output 'STEP:2'

  # 空白区紧跟其后的那个分区：如果我们自己建的工作盘（标签 ReinstallTool），就把这段空间并给它，
  # 不新增盘符、也不去动用户自己的分区；并不过去才新建一个工作盘。
  $letter = ''
  $np = $null
  $next = Get-Partition -DiskNumber $dn | Where-Object {{ $_.Offset -eq $gapStart -and $_.PartitionNumber -ne $pn }}
  if ($next -and $next.DriveLetter) {{
    $vol = Get-Volume -DriveLetter $next.DriveLetter -ErrorAction SilentlyContinue
    if ($vol -and $vol.FileSystemLabel -eq 'ReinstallTool') {{
      try {{
        Resize-Partition -DiskNumber $dn -PartitionNumber $next.PartitionNumber -Size ($next.Size + $gapBytes)
        $letter = [string]$next.DriveLetter
        Write-Output ('EXT:' + $letter)
      }} catch {{ }}
    }}
  }}
  if (-not $letter) {{
    # 关键：建分区时**先不给盘符**。给了盘符而卷还是 RAW，资源管理器就会弹
    # 「使用驱动器 X: 中的光盘之前需要将其格式化」（历史反复出现的弹窗），这次从顺序上根除：
    # 无盘符建出来 → 按分区对象格式化 → 格式化完成后才给盘符。
    try {{ $np = New-Partition -DiskNumber $dn -UseMaximumSize }}
    catch {{ Write-Output ('ERR:new-partition:' + $_.Exception.Message) }}
    if (-not $np) {{ try {{ Resize-Partition -DiskNumber $dn -PartitionNumber $pn -Size $origSize }} catch {{ }}; exit 5 }}
    $letter = '{3}'
  }}
  Write-Output 'STEP:3'
  # 只有新建的分区需要格式化；并给已有盘时数据不动，直接等它就绪
  $ok = $true
  if ($np) {{
    $ok = $false
    for ($k = 0; $k -lt 6 -and -not $ok; $k++) {{
      try {{
        $np | Get-Volume | Format-Volume -FileSystem NTFS -NewFileSystemLabel 'ReinstallTool' -Confirm:$false -Force | Out-Null
        $ok = $true
      }} catch {{
        if ($k -ge 5) {{
          # 兜底：对象方式格式化不通时，退回按盘符格式化（这条路可能让资源管理器弹格式化框，仅兜底用）
          try {{
            Set-Partition -DiskNumber $dn -PartitionNumber $np.PartitionNumber -NewDriveLetter $letter | Out-Null
            Format-Volume -DriveLetter $letter -FileSystem NTFS -NewFileSystemLabel 'ReinstallTool' -Confirm:$false -Force | Out-Null
            $ok = $true
          }} catch {{ Write-Output ('ERR:format:' + $_.Exception.Message) }}
        }} else {{ Start-Sleep -Seconds 2 }}
      }}
    }}
    if ($ok) {{
      try {{ Set-Partition -DiskNumber $dn -PartitionNumber $np.PartitionNumber -NewDriveLetter $letter | Out-Null }} catch {{ }}
    }}
  }}
  Write-Output 'STEP:4'
  if ($ok -and $letter) {{
    # 盘符已就位，这里只等卷真的挂成 NTFS（最长 120 秒，每 5 秒回报一次已等秒数）
    for ($i = 0; $i -lt 240; $i++) {{
      Start-Sleep -Milliseconds 500
      if ($i % 10 -eq 0) {{ Write-Output ('WAIT:' + [int]($i / 2)) }}
      $v = Get-Volume -DriveLetter $letter -ErrorAction SilentlyContinue
      if ($v -and $v.FileSystem -eq 'NTFS') {{ Write-Output ('OK:' + $letter); exit 0 }}
    }}
  }}
  # 失败收尾：把刚建的分区删掉、系统盘恢复原大小，别在用户磁盘上留一块用不了的空白分区
  try {{
    if ($np) {{ Remove-Partition -DiskNumber $dn -PartitionNumber $np.PartitionNumber -Confirm:$false }}
    Resize-Partition -DiskNumber $dn -PartitionNumber $pn -Size $origSize
  }} catch {{ }}
  Write-Output 'ERR:volume-not-ready'
  exit 4
}} catch {{
  Write-Output ('ERR:' + $_.Exception.Message)
  exit 1
}}
", minKeepBytes, freeLetter.Value, wantBytes, freeLetter.Value, SystemDrive.TrimEnd('\\').TrimEnd(':'));

                // The script first reuses an unlettered partition that starts exactly where the
                // system partition ends and is at least minKeepBytes, formatting it before
                // lettering it and polling up to 240 × 0.5 s = 120 s for NTFS. Otherwise it
                // refuses a shrink below the reported minimum, shrinks, then either grows a
                // following volume labelled ReinstallTool or creates, formats (six tries, 2 s
                // apart) and letters a new partition, waiting again for NTFS. On failure it
                // deletes the new partition and restores the original size. This callback maps
                // each tag to progress text; WAIT carries elapsed seconds, reported every 5 s.
                string output = RunPowerShell(script, delegate(string line)
                {
                    if (line == "STEP:0") { if (progress != null) progress("正在检查磁盘上有没有以前留下的可用空间…"); }
                    else if (line == "STEP:1") { if (progress != null) progress("第 1/4 步：压缩系统盘腾出 " + gb + " GB…"); }
                    else if (line == "STEP:2") { if (progress != null) progress("第 2/4 步：整理腾出来的空间…"); }
                    else if (line == "STEP:3") { if (progress != null) progress("第 3/4 步：格式化为 NTFS（盘符创建时分配，避免系统提示格式化）…"); }
                    else if (line == "STEP:4") { if (progress != null) progress("第 4/4 步：等待新盘就绪…"); }
                    else if (line.StartsWith("WAIT:", StringComparison.OrdinalIgnoreCase))
                    { if (progress != null) progress("第 4/4 步：等待新盘就绪（已等 " + line.Substring(5).Trim() + " 秒）…"); }
                    else if (line.StartsWith("EXT:", StringComparison.OrdinalIgnoreCase))
                    { if (progress != null) progress("第 2/4 步：把腾出来的空间并入现有工作盘 " + line.Substring(4).Trim() + "…"); }
                    else if (line.StartsWith("REUSE:", StringComparison.OrdinalIgnoreCase))
                    { if (progress != null) progress("正在启用磁盘上已有的空白分区（不再压缩系统盘）…"); }
                });
                // The whole capture, stderr included, is searched for the first OK: or REUSE:
                // line; the merge path also ends in OK: after its wait, so EXT: alone never counts
                // as success.
                string okLine = output.Split('\n').FirstOrDefault(x => x.TrimStart().StartsWith("OK:", StringComparison.OrdinalIgnoreCase)
                                                                     || x.TrimStart().StartsWith("REUSE:", StringComparison.OrdinalIgnoreCase));
                if (okLine != null)
                {
                    // The letter is whatever follows the first colon, e.g. "OK:F" → "F".
                    letter = okLine.Trim().Substring(okLine.IndexOf(':') + 1).Trim();
                    // An empty letter is replaced with the next unused drive letter; the method
                    // fails only if there is none.
                    if (letter.Length == 0) letter = FindFreeDriveLetter()?.ToString() ?? "";
                    return letter.Length > 0;
                }
                // The process exit code is never read, so with no success line the first ERR: line
                // decides the message, e.g. "ERR:shrink-limit:9" → "shrink-limit:9"; a script
                // ending with no tag gives the generic unknown-failure text.
                string errLine = output.Split('\n').FirstOrDefault(x => x.TrimStart().StartsWith("ERR:", StringComparison.OrdinalIgnoreCase));
                error = errLine == null ? "未知失败" : TranslatePsError(errLine.Trim().Substring(4).Trim());
                return false;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        /// <summary>
        /// 把 PowerShell 回来的失败原因翻译成人话。
        /// 已知代号（系统不支持自动分区、可压余量不足、压不动…）各有专门说法，
        /// 其余情况如实带上原文，别用一句话把全部失败原因都吞掉。
        /// </summary>
        private static string TranslatePsError(string code)
        {
            // Fixed codes match exactly; prefixed codes carry detail after the prefix, and each
            // Substring offset equals its prefix length (13 for "shrink-limit:"). Anything else,
            // including raw exception messages from the script's outer catch, is shown as is
            // behind a label.
            switch (code)
            {
                case "no-storage-module": return "系统不支持自动分区（缺少 PowerShell 存储模块，Win7 常见）";
                case "not-enough-room": return "系统盘剩余容量不足以压缩出所需空间";
                case "volume-not-ready": return "新分区已建好，但格式化后没能挂载成功（已自动撤回）";
            }
            if (code.StartsWith("shrink-limit:", StringComparison.OrdinalIgnoreCase))
                return "系统盘最多只能再压缩出 " + code.Substring(13).Trim() + " GB（剩余空间不足，或被系统文件占住压不动）";
            if (code.StartsWith("new-partition:", StringComparison.OrdinalIgnoreCase))
                return "新建分区失败：" + code.Substring(14).Trim();
            if (code.StartsWith("format:", StringComparison.OrdinalIgnoreCase))
                return "格式化新分区失败：" + code.Substring(7).Trim();
            if (code.StartsWith("diskpart-", StringComparison.OrdinalIgnoreCase))
                return "diskpart 格式化失败（" + code + "）";
            return "系统返回：" + code;
        }

        /// <summary>
        /// 把分区无损扩展到需要的容量：
        /// 先问 Windows 这块分区**能不能往后扩**（看它离后面的空闲区有多远），
        /// 能扩才扩，不去压缩别的分区。
        /// 成功返回 true，调用方再看剩余空间够不够。
        /// </summary>
        private static bool TryExtendPartition(string root, long needBytes, Action<string> progress)
        {
            try
            {
                // Only drive-letter roots work: "E:\" → "E"; anything whose trimmed form is longer
                // than one character is rejected.
                string letter = root.TrimEnd('\\').TrimEnd(':');
                if (letter.Length != 1) return false;
                long free = FreeOf(root);
                // An unreadable drive reads as 0 free and is treated as not extendable.
                if (free <= 0) return false;
                long extra = needBytes - free;
                // Returns true without running anything when free space already covers the need.
                if (extra <= 0) return true;
                // Example: 10 GiB free and 15 GiB needed → extra 5 GiB, plus 512 MiB (a tenth),
                // plus 64 MiB, so the partition grows by 5.5625 GiB.
                extra = extra + extra / 10 + 64L * 1024 * 1024;   // 多给 10% 余量
                string script = string.Format(@"
$ErrorActionPreference = 'Stop'
try {{
  if (-not (Get-Command Get-PartitionSupportedSize -ErrorAction SilentlyContinue)) {{ Write-Output 'NO:no-storage-module'; exit 0 }}
  $p = Get-Partition -DriveLetter {0}
  $s = Get-PartitionSupportedSize -DiskNumber $p.DiskNumber -PartitionNumber $p.PartitionNumber
  $target = $p.Size + {1}
  if ($s.SizeMax -lt $target) {{ Write-Output ('NO:' + $s.SizeMax); exit 0 }}
  Write-Output 'STEP:1'
  Resize-Partition -DiskNumber $p.DiskNumber -PartitionNumber $p.PartitionNumber -Size $target
  Write-Output ('OK:' + $target)
}} catch {{ Write-Output ('ERR:' + $_.Exception.Message) }}
", letter, extra);
                // The script answers NO: with the reason or the largest allowed size when the
                // partition cannot grow by that much, and OK: with the new size after resizing;
                // only STEP:1 is shown as progress.
                string output = RunPowerShell(script, delegate(string line)
                {
                    if (line == "STEP:1") { if (progress != null) progress("正在无损扩展工作盘容量…"); }
                });
                // Success is any "OK:" text in the combined output; NO: and ERR: results return
                // false, and the caller then tries shrinking.
                return output.IndexOf("OK:", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        /// <summary>执行策略常被客户机拦成 Restricted，所以显式带 -ExecutionPolicy Bypass。</summary>
        private static string RunPowerShell(string script, Action<string> onLine)
        {
            // Prefers the full path under the Windows folder and falls back to a PATH lookup of
            // powershell.exe when that file is missing.
            string ps = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                                     "System32\\WindowsPowerShell\\v1.0\\powershell.exe");
            if (!File.Exists(ps)) ps = "powershell.exe";
            // The script goes after -Command as the rest of the argument string; the doubled
            // braces were already turned into single ones by string.Format.
            var psi = new System.Diagnostics.ProcessStartInfo(ps)
            {
                Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command " + script,
                RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, CreateNoWindow = true
            };
            // One buffer holds both stdout and stderr, with lines in the order they arrive.
            var sb = new System.Text.StringBuilder();
            using (var proc = new System.Diagnostics.Process { StartInfo = psi })
            {
                // 读输出要在 WaitForExit 之前开，否则大输出会把管道写满、进程永远退不出。
                proc.OutputDataReceived += delegate(object _, System.Diagnostics.DataReceivedEventArgs e)
                {
                    // A null Data marks the end of the stream and is not recorded.
                    if (e.Data == null) return;
                    sb.AppendLine(e.Data);
                    // The line is stored before the callback runs, and callback exceptions are
                    // swallowed, so a failing progress handler cannot lose output or stop the
                    // read.
                    try { if (onLine != null) onLine(e.Data.Trim()); } catch { }
                };
                proc.ErrorDataReceived += delegate(object _, System.Diagnostics.DataReceivedEventArgs e)
                {
                    if (e.Data != null) sb.AppendLine(e.Data);
                };
                proc.Start();
                // Asynchronous reads start after Start and before WaitForExit; the parameterless
                // WaitForExit also waits for both redirected streams to reach end of stream, so sb
                // is complete when returned.
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();
                proc.WaitForExit();
                // The exit code is not returned; callers judge the result only from the tagged
                // lines.
                return sb.ToString();
            }
        }
    }
}
