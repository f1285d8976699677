import os, pathlib, shutil, subprocess, sys, threading, time
import pytest

ROOT = pathlib.Path(__file__).resolve().parents[1]
EXE = ROOT / "src/bin/Release/net48/Setup_Instalar1.exe"
INSTALLER = ROOT / "stubs/installer/bin/Release/net48/Instalar.exe"
RETRY, CLOSE = (135, 156), (437, 156)  # centres of DownloadWindow's buttons


def wait(condition, seconds=60):
    end = time.time() + seconds
    while not condition():
        assert time.time() < end, "timed out"
        time.sleep(0.2)


class Window:
    def __init__(self, tmp_path, procs, *stub_args):
        self.tmp, self.dest, self.lines, self.procs = tmp_path / "tmp", tmp_path / "dest", [], procs
        self.tmp.mkdir()
        stub = self.start([sys.executable, str(ROOT / "stubs/release_host.py"), "--state", str(tmp_path / "state"),
                                "--port", "0", *stub_args], stdout=subprocess.PIPE, text=True)
        ready = stub.stdout.readline().split()
        threading.Thread(target=lambda: self.lines.extend(l.strip() for l in stub.stdout), daemon=True).start()
        env = dict(os.environ, TMPDIR=str(self.tmp), **dict(s.split("=", 1) for s in ready[1:]))
        self.proc = self.start(["mono", str(EXE), "/D=%s" % self.dest], env=env)

    def start(self, command, **options):
        self.procs.append(subprocess.Popen(command, **options))
        return self.procs[-1]

    def requested(self, path):
        return any(l.startswith("GET " + path) for l in self.lines)

    def settle(self, path):
        wait(lambda: self.requested(path) and not list(self.tmp.glob("LiveInterativa-*")))

    def installed(self):
        wait(lambda: (self.dest / "instalado.txt").exists())
        assert "/D=%s" % self.dest in (self.dest / "instalado.txt").read_text()
        self.settle("/download.php")

    def click(self, at):
        window = subprocess.check_output(["xdotool", "search", "--sync", "--name", "Instalar Live Interativa"], text=True).split()[0]
        subprocess.run(["xdotool", "mousemove", "--window", window, *map(str, at), "click", "1"], check=True)


@pytest.fixture
def window(tmp_path):
    procs = []
    yield lambda *args: Window(tmp_path, procs, *args)
    for p in procs:
        p.kill()
        p.wait()


def test_install_runs_the_verified_installer_into_the_folder(window):
    window("--exe", str(INSTALLER)).installed()


def test_retry_installs_once_the_installer_is_published(window, tmp_path):
    published = tmp_path / "published.exe"
    published.write_bytes(b"not an installer" * 8)
    w = window("--exe", str(published))
    w.settle("/download.php")
    assert not w.dest.exists()
    shutil.copy(INSTALLER, published)
    w.click(RETRY)
    w.installed()


def test_close_after_a_failure_ends_the_program(window):
    w = window()
    w.settle("/api.php")
    w.click(CLOSE)
    assert w.proc.wait(30) == 0


def test_release_before_6_0_4_is_not_downloaded(window):
    w = window("--version", "6.0.3", "--exe", str(INSTALLER))
    w.settle("/api.php")
    assert not w.requested("/download.php") and not w.dest.exists()
