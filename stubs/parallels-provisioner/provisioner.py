#!/usr/bin/env python3
"""Stand-in for the Parallels provisioner host (a Mac running Parallels Desktop) and the VMs it drives.

It plays DeployCenter's remote provisioner contract: it enrols as the runner with role `provisioner` and capability
`provisioning.protocol=4`, heartbeats, polls `POST /api/runner/provisioning/claim`, and for each leased VM "starts"
the VM (its own state), fetches the VM's bootstrap through the asset URL, checks the engine's /health, downloads and
opens the runner package, registers the VM's runner with the one-time token the bootstrap carries (as the VM would),
then posts `.../{operationId}/complete`. VM runners it registered keep heartbeating while it runs.
Its VMs and tokens live in a JSON state file; a VM not given with --vm is unavailable (`vm-unavailable`).

  python3 stubs/parallels-provisioner/provisioner.py --server http://127.0.0.1:5080 --name mac-host \
      --registration-token <provisioner token> --vm vm-a --vm vm-b [--state provisioner-state.json]
"""
import argparse, io, json, re, signal, sys, tarfile, threading, time, urllib.error, urllib.request, zipfile

lock = threading.Lock()


def call(method, url, body=None, token=None, timeout=30):
    data = None if body is None else json.dumps(body).encode()
    request = urllib.request.Request(url, data=data, method=method)
    if data is not None:
        request.add_header("Content-Type", "application/json")
    if token:
        request.add_header("Authorization", "Bearer " + token)
    try:
        with urllib.request.urlopen(request, timeout=timeout) as response:
            return response.status, response.read()
    except urllib.error.HTTPError as error:
        return error.code, error.read()


class Host:
    def __init__(self, args):
        self.args, self.server = args, args.server.rstrip("/")
        try:
            with open(args.state) as f:
                self.state = json.load(f)
        except (OSError, ValueError):
            self.state = {"provisioner": None, "vms": {}}
        for vm in args.vm:
            self.state["vms"].setdefault(vm, {"power": "stopped", "cpus": 0, "memsizeMiB": 0, "runner": None})
        self.save()

    def save(self):
        with lock, open(self.args.state, "w") as f:
            json.dump(self.state, f, indent=2)

    def log(self, message):
        print(f"[parallels-provisioner] {message}", flush=True)

    def enrol(self):
        if self.state["provisioner"]:
            return
        status, body = call("POST", self.server + "/api/runner/register", {
            "registrationToken": self.args.registration_token, "name": self.args.name, "slots": 1,
            "description": "Parallels provisioner stand-in", "version": "stand-in",
            "capabilities": {"provisioning.protocol": "4"}})
        if status != 201:
            sys.exit(f"provisioner registration failed: {status} {body.decode(errors='replace')}")
        self.state["provisioner"] = {"name": self.args.name, **json.loads(body)}
        self.save()
        self.log(f"enrolled as {self.args.name}")

    def heartbeat_loop(self):
        while True:
            tokens = [self.state["provisioner"]["runnerToken"]] + [
                vm["runner"]["runnerToken"] for vm in list(self.state["vms"].values()) if vm["runner"]]
            for token in tokens:
                try:
                    call("POST", self.server + "/api/runner/heartbeat", {"activeJobIds": []}, token)
                except OSError as error:
                    self.log(f"heartbeat failed: {error}")
            time.sleep(self.args.heartbeat)

    def provision(self, target):
        vm = self.state["vms"].get(target["vmName"])
        if vm is None:
            return "vm-unavailable"
        vm.update(power="running", cpus=target.get("vmCpuCount") or vm["cpus"],
                  memsizeMiB=target.get("vmMemoryMiB") or vm["memsizeMiB"])
        status, script = call("GET", target["bootstrapUrl"])
        if status != 200:
            return "bootstrap-failed"
        settings = {}
        for line in script.decode().splitlines():
            match = re.match(r"^\$?(DEPLOYCENTER_\w+)\s*=\s*'(.*)'$", line)
            if match:
                quote = "''" if line.startswith("$") else "'\\''"
                settings[match.group(1)] = match.group(2).replace(quote, "'")
        engine = settings.get("DEPLOYCENTER_ENGINE_URL", "")
        try:
            if call("GET", engine + "/health")[0] != 200:
                return "guest-unreachable"
        except (OSError, ValueError):
            return "guest-unreachable"
        status, package = call("GET", settings.get("DEPLOYCENTER_PACKAGE_URL", ""))
        try:
            if status != 200:
                raise ValueError(status)
            if target["operatingSystem"] == "windows":
                zipfile.ZipFile(io.BytesIO(package)).namelist()
            else:
                tarfile.open(fileobj=io.BytesIO(package), mode="r:gz").getnames()
        except (ValueError, OSError, tarfile.TarError, zipfile.BadZipFile):
            return "bootstrap-failed"
        name = settings.get("DEPLOYCENTER_RUNNER_NAME", target["runnerName"])
        status, body = call("POST", engine + "/api/runner/register", {
            "registrationToken": settings.get("DEPLOYCENTER_REGISTRATION_TOKEN"), "name": name,
            "description": f"Parallels VM {target['vmName']}", "version": "stand-in",
            "slots": int(settings.get("DEPLOYCENTER_RUNNER_SLOTS", "1")),
            "capabilities": json.loads(settings.get("DEPLOYCENTER_RUNNER_CAPABILITIES", "{}"))})
        if status != 201:
            self.log(f"runner {name} registration refused: {status} {body.decode(errors='replace')}")
            return "bootstrap-failed"
        vm["runner"] = {"name": name, "workRoot": target.get("workRoot"), **json.loads(body)}
        return None

    def run(self):
        self.enrol()
        threading.Thread(target=self.heartbeat_loop, daemon=True).start()
        token = self.state["provisioner"]["runnerToken"]
        while True:
            status, body = call("POST", self.server + "/api/runner/provisioning/claim", {}, token)
            if status == 200:
                lease = json.loads(body)
                reports = []
                for target in lease["targets"]:
                    error = self.provision(target)
                    reports.append({"vmName": target["vmName"], "status": "Failed" if error else "Succeeded", "errorCode": error})
                    self.log(f"{target['vmName']}: {error or 'runner registered'}")
                self.save()
                status, body = call("POST", f"{self.server}/api/runner/provisioning/{lease['operationId']}/complete",
                                    {"targets": reports}, token, timeout=600)
                self.log(f"operation {lease['operationId']} completed: {status} {body.decode(errors='replace')}")
            elif status != 204:
                self.log(f"claim answered {status} {body.decode(errors='replace')}")
            time.sleep(self.args.poll)


def main():
    parser = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    parser.add_argument("--server", required=True, help="DeployCenter base URL")
    parser.add_argument("--name", required=True, help="provisioner runner name (DeployCenter:RunnerProvisioning:RemoteProvisionerName)")
    parser.add_argument("--registration-token", help="provisioner-role registration token (first start only)")
    parser.add_argument("--vm", action="append", default=[], help="a VM this host has (repeatable)")
    parser.add_argument("--state", default="parallels-provisioner-state.json")
    parser.add_argument("--poll", type=float, default=1.0)
    parser.add_argument("--heartbeat", type=float, default=10.0)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    Host(parser.parse_args()).run()


if __name__ == "__main__":
    main()
