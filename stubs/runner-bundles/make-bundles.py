#!/usr/bin/env python3
"""Stand-in for the DeployCenter runner program's release packages (the runner program is not in this repository).

Writes the three packages RunnerPackageBuilder hands to provisioned VMs: linux-arm64.tar.gz, osx-arm64.tar.gz and
win-arm64.zip, each holding one text file that says it is a stand-in, into DIR (default: src/runner-bundles, the
runner-bundles/ under the content root of the README's `dotnet run` start).

  python3 stubs/runner-bundles/make-bundles.py [DIR]
"""
import io, os, sys, tarfile, zipfile

NOTE = b"Stand-in for the DeployCenter runner program (stubs/runner-bundles): no runner binary is in this package.\n"


def write_atomically(path, write):
    temporary = f"{path}.{os.getpid()}.tmp"
    write(temporary)
    os.replace(temporary, path)


def tar_gz(path):
    with tarfile.open(path, "w:gz") as tar:
        entry = tarfile.TarInfo("README.txt")
        entry.size = len(NOTE)
        tar.addfile(entry, io.BytesIO(NOTE))


def zip_file(path):
    with zipfile.ZipFile(path, "w") as archive:
        archive.writestr("README.txt", NOTE)


def main():
    root = os.path.dirname(os.path.dirname(os.path.dirname(os.path.abspath(__file__))))
    directory = sys.argv[1] if len(sys.argv) > 1 else os.path.join(root, "src", "runner-bundles")
    os.makedirs(directory, exist_ok=True)
    for name, write in (("linux-arm64.tar.gz", tar_gz), ("osx-arm64.tar.gz", tar_gz), ("win-arm64.zip", zip_file)):
        write_atomically(os.path.join(directory, name), write)
        print(os.path.join(directory, name))


if __name__ == "__main__":
    main()
