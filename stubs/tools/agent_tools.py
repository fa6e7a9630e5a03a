#!/usr/bin/env python3
"""Stand-in for the agent's external collector tools, which exist only for Windows.

The build copies this one script next to the executable under each tool's name, and the name it
is started under picks the tool: Autoruns_Adapter.exe, MSCAgent.exe, DORDETOEventLogger.exe,
CalbetroFileCheck.ps1, ThorLauncher.exe, sigcheck64.exe and 16388, the security software tool
(its name and its config's fields are hidden strings, so it answers to their keys). Each reads the
config its collector writes, works on this machine (Linux) and writes the output file its collector
reads. As powershell.exe it stands in for PowerShell, which the agent starts its script with.
"""
import datetime
import glob
import hashlib
import json
import os
import platform
import socket
import sys


def now():
    return datetime.datetime.now()


def read_json(path):
    with open(path, encoding="utf-8") as f:
        return json.load(f)


def write_json(path, data):
    with open(path, "w", encoding="utf-8") as f:
        json.dump(data, f)


def write_log(path, lines):
    if path:
        with open(path, "a", encoding="utf-8") as f:
            for line in lines:
                f.write("[%s] %s\n" % (now().isoformat(timespec="seconds"), line))


def read_text(path, default=""):
    try:
        with open(path, encoding="utf-8", errors="replace") as f:
            return f.read()
    except OSError:
        return default


def file_facts(path):
    with open(path, "rb") as f:
        content = f.read()
    return {
        "size": len(content),
        "sha256": hashlib.sha256(content).hexdigest().upper(),
        "md5": hashlib.md5(content).hexdigest().upper(),
        "modified": datetime.datetime.fromtimestamp(os.path.getmtime(path)).isoformat(timespec="seconds"),
    }


def dotnet_format(pattern, when):
    for dotnet, strf in (("yyyy", "%Y"), ("MM", "%m"), ("dd", "%d"), ("HH", "%H"), ("mm", "%M"), ("ss", "%S")):
        pattern = pattern.replace(dotnet, strf)
    return when.strftime(pattern)


def autoruns_adapter(args):
    """Lists this machine's autostart entries into the request's output_path."""
    request = read_json(args[0])
    entries = []
    sources = [
        ("systemd", "/etc/systemd/system/*.wants/*"),
        ("systemd", "/lib/systemd/system/*.wants/*"),
        ("init.d", "/etc/init.d/*"),
        ("xdg autostart", "/etc/xdg/autostart/*.desktop"),
        ("xdg autostart", os.path.expanduser("~/.config/autostart/*.desktop")),
        ("cron", "/etc/cron.d/*"),
        ("cron", "/etc/crontab"),
        ("cron", "/var/spool/cron/crontabs/*"),
        ("profile", "/etc/profile.d/*"),
        ("rc.local", "/etc/rc.local"),
    ]
    for kind, pattern in sources:
        for path in sorted(glob.glob(pattern)):
            entries.append({
                "Category": kind,
                "Location": os.path.dirname(path),
                "Entry": os.path.basename(path),
                "ImagePath": os.path.realpath(path),
                "Enabled": os.path.exists(path),
            })
    output = {
        "DORDETO_NS": request.get("DORDETO_NS"),
        "GUID": request.get("GUID"),
        "ApiVersion": request.get("ApiVersion"),
        "Hostname": socket.gethostname(),
        "ReportedDate": dotnet_format(request.get("ReportedDate") or "yyyy-MM-dd HH:mm:ss", now()),
        "Entries": entries,
    }
    write_json(request["output_path"], output)
    write_log(request.get("log_path"), ["listed %d autostart entries into %s" % (len(entries), request["output_path"])])


def installed_software():
    items, package = [], {}
    for line in read_text("/var/lib/dpkg/status").splitlines() + [""]:
        if not line.strip():
            if package.get("Status", "").endswith(" installed"):
                items.append({"name": package.get("Package"), "version": package.get("Version"),
                              "architecture": package.get("Architecture")})
            package = {}
        elif ": " in line and not line.startswith(" "):
            key, value = line.split(": ", 1)
            package[key] = value
    return items


def hardware():
    cpuinfo = read_text("/proc/cpuinfo")
    model = next((l.split(":", 1)[1].strip() for l in cpuinfo.splitlines() if l.startswith("model name")), platform.processor())
    meminfo = read_text("/proc/meminfo")
    memory = next((l.split(":", 1)[1].strip() for l in meminfo.splitlines() if l.startswith("MemTotal")), None)
    stat = os.statvfs("/")
    return [{"cpu": model, "cores": os.cpu_count(), "machine": platform.machine(), "memory": memory,
             "disk_total_bytes": stat.f_blocks * stat.f_frsize, "disk_free_bytes": stat.f_bavail * stat.f_frsize}]


def services():
    items = []
    for folder in ("/etc/systemd/system", "/lib/systemd/system"):
        for path in sorted(glob.glob(os.path.join(folder, "*.service"))):
            items.append({"name": os.path.basename(path), "source": "systemd", "path": path})
    for path in sorted(glob.glob("/etc/init.d/*")):
        items.append({"name": os.path.basename(path), "source": "init.d", "path": path})
    return items


def listening_ports():
    items = []
    for protocol in ("tcp", "tcp6", "udp", "udp6"):
        for line in read_text("/proc/net/" + protocol).splitlines()[1:]:
            fields = line.split()
            listening = fields[3] == "0A" if protocol.startswith("tcp") else fields[3] == "07"
            if listening:
                address, port = fields[1].rsplit(":", 1)
                items.append({"protocol": protocol, "address": address, "port": int(port, 16)})
    return items


def processes():
    items = []
    for folder in glob.glob("/proc/[0-9]*"):
        name = read_text(os.path.join(folder, "comm")).strip()
        if name:
            cmdline = read_text(os.path.join(folder, "cmdline")).replace("\0", " ").strip()
            items.append({"pid": int(os.path.basename(folder)), "name": name, "cmdline": cmdline})
    return sorted(items, key=lambda x: x["pid"])


def network():
    items = []
    for folder in sorted(glob.glob("/sys/class/net/*")):
        name = os.path.basename(folder)
        item = {"name": name, "mac": read_text(os.path.join(folder, "address")).strip(),
                "state": read_text(os.path.join(folder, "operstate")).strip()}
        try:
            import fcntl, struct
            with socket.socket(socket.AF_INET, socket.SOCK_DGRAM) as s:
                packed = fcntl.ioctl(s.fileno(), 0x8915, struct.pack("256s", name[:15].encode()))  # SIOCGIFADDR
                item["ipv4"] = socket.inet_ntoa(packed[20:24])
        except OSError:
            item["ipv4"] = None
        items.append(item)
    return items


def msc_agent(args):
    """Describes this machine for the requested inventory type: mscagent -csr SETTINGS."""
    settings = read_json(args[args.index("-csr") + 1])
    readers = {"Software": installed_software, "Hardware": hardware, "Services": services,
               "Port": listening_ports, "Processes": processes, "Network": network}
    kind = settings["type"]
    if kind not in readers:
        write_log(settings.get("debug"), ["unknown inventory type " + kind])
        sys.exit(2)
    items = readers[kind]()
    write_json(settings["output"], {"type": kind, "device": settings.get("server"), "hostname": socket.gethostname(),
                                    "collected": now().isoformat(timespec="seconds"), "items": items})
    write_log(settings.get("debug"), ["%s inventory: %d items written to %s" % (kind, len(items), settings["output"])])


def event_logger(args):
    """Writes the flags file for each requested channel, from this machine's logs in /var/log."""
    config = read_json(args[0])
    flags = {}
    for channel in config["OutputJSON"]["Channel"]:
        files = [p for p in glob.glob("/var/log/**", recursive=True)
                 if os.path.isfile(p) and str(channel).lower() in os.path.basename(p).lower()]
        records = sum(len(read_text(p).splitlines()) for p in files)
        flags[str(channel)] = {"logFiles": files, "records": records, "status": "read" if files else "no log found"}
    write_json(config["Flags"], flags)
    write_log(config.get("OutputPath"), ["channel %s: %s" % (c, f["status"]) for c, f in flags.items()])


def file_check(args):
    """Hashes the file named in the checker's config into its outputPath."""
    config = read_json(args[0])
    job = config.get("simulationMode") or {}
    entry = job.get("file") or {}
    path = entry.get("file_path") or job.get("file_path")
    result = {"flect_id": entry.get("flect_id"), "job_id": job.get("id"), "file_path": path, "exists": bool(path) and os.path.isfile(path)}
    if result["exists"]:
        result.update(file_facts(path))
    write_json(config["outputPath"], result)


def thor_launcher(args):
    """Checks and hashes the inputFile it is handed: ThorLauncher -INPUT ARGS -debugLevel N."""
    launch = read_json(args[args.index("-INPUT") + 1])
    path = launch["inputFile"]
    if not os.path.isfile(path):
        with open(launch["msgFile"], "w", encoding="utf-8") as f:
            f.write("input file not found: %s\n" % path)
        sys.exit(1)
    facts = file_facts(path)
    data = launch.get("data") or {}
    write_json(launch["outFile"], dict(facts, inputFile=path, correlationId=launch.get("correlationId"),
                                       invocationId=data.get("InvocationId"), machineIP=launch.get("machineIP"),
                                       agentVersion=launch.get("agentVersion")))


def sigcheck(args):
    """Prints one CSV header line and one quoted row describing the file: sigcheck "FILE" -c."""
    path = args[0]
    facts = file_facts(path)
    with open(path, "rb") as f:
        head = f.read(4)
    kind = "ELF" if head == b"\x7fELF" else "PE" if head[:2] == b"MZ" else "Script" if head[:2] == b"#!" else "Data"
    row = {"Path": os.path.abspath(path), "Verified": "Unsigned", "Date": facts["modified"], "Publisher": "n/a",
           "Company": "n/a", "Description": "n/a", "Product": "n/a", "Product Version": "n/a",
           "File Version": "n/a", "File Type": kind, "Size": str(facts["size"])}
    print(",".join(row))
    print(",".join('"%s"' % v.replace('"', "") for v in row.values()))


def powershell(args):
    """Runs the script named after -File with the arguments after it: powershell ... -File SCRIPT ARGS."""
    script = [a.lower() for a in args].index("-file") + 1
    os.execv(args[script], args[script:])


def security_software(args):
    """For each key of the collection, the installed packages whose name holds it: 16388 290CONFIG290.

    The config's fields, the collection's and the result file's name are the keys the agent sends.
    """
    config = read_json(" ".join(args)[len("290"):-len("290")])
    collection = json.loads(config["39238"])
    os.makedirs(config["40200"], exist_ok=True)
    packages = installed_software()
    lines = []
    for item in collection["17038"]["39998"]:
        key = item["40028"]
        found = [p for p in packages if key.lower() in p["name"].lower()]
        write_json(os.path.join(config["40200"], "40066%s29040" % key), {"key": key, "packages": found, "17734": socket.gethostname()})
        lines.append("%s: %d installed packages" % (key, len(found)))
    write_log(config["17182"], lines)


TOOLS = {
    "autoruns_adapter.exe": autoruns_adapter,
    "mscagent.exe": msc_agent,
    "dordetoeventlogger.exe": event_logger,
    "calbetrofilecheck.ps1": file_check,
    "thorlauncher.exe": thor_launcher,
    "sigcheck64.exe": sigcheck,
    "powershell.exe": powershell,
    "16388": security_software,
}

if __name__ == "__main__":
    tool = os.path.basename(sys.argv[0]).lower()
    if tool not in TOOLS or len(sys.argv) < 2:
        sys.stderr.write("usage: one of %s, started under its own name with its config\n" % ", ".join(TOOLS))
        sys.exit(2)
    TOOLS[tool](sys.argv[1:])
