"""Runs the installer's jobs through stubs/start under Mono, each test in its own copy of the
output folder and its own registry (MONO_REGISTRY_PATH), with keys typed through a pty."""
import io
import os
import shutil
import subprocess
import time

import pexpect
import pytest

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
LOGS = "/usr/share/torneTec/BFC6C040-9EB1-4153-9FA6-B60DC872AFF9"
LOCAL_MACHINE = "LocalMachine/"
INSTANCES = LOCAL_MACHINE + "software/tornetec/installationinformation/installationinstances/"
PENDING_REBOOT_KEY = LOCAL_MACHINE + "software/tornetec/_pendingreboot"
AUTOMATIONDESK = "A897EE0C-A7C9-46C2-8B1D-E050BB6DD860"
CONTROLDESK = "B6E82BDF-E6C4-44CE-9027-26DE90094DC0"
HILAPI = "8D6B70A9-63D7-494C-9288-03E943181B40"
PYTHON_EXTENSIONS = "010AA5FD-9950-455E-B560-221589539920"
RCPHIL = "C21C05AC-0184-48EC-84C1-83A6B257FAC"
RTT = "7E611BC9-5E2C-4558-8DB3-22DDC138912D"
TARGETLINK64 = "1B0DDB8E-8324-4E11-AFD2-096E6DF906E"


class Installer:
    """A copy of the built installer with its own registry, patch setups and running programs."""

    def __init__(self, tmp_path):
        self.tmp = tmp_path
        self.dir = tmp_path / "app"
        shutil.copytree(os.path.join(ROOT, "bin", "Debug", "net48"), self.dir)
        self.registry = tmp_path / "registry"
        self.calls = tmp_path / "calls"
        self.programs = []

    def install(self, guid, root=None):
        key = self.registry / INSTANCES / guid.lower()
        key.mkdir(parents=True)
        if root:
            (key / "values.xml").write_text(
                '<values><value name="InstallationRoot" type="string">%s</value></values>' % root)

    def setup(self, product, name, code=0, script="", mode=0o755):
        """Writes a patch setup that records its arguments in self.calls; mode 0o644 can't start."""
        path = self.dir / product / name
        path.parent.mkdir(exist_ok=True)
        path.write_text('#!/bin/sh\necho "%s $*" >> %s\n%s\nexit %d\n' % (name, self.calls, script, code))
        path.chmod(mode)

    def called(self):
        return self.calls.read_text().splitlines() if self.calls.exists() else []

    def start_program(self, name):
        path = self.tmp / name
        shutil.copy("/bin/sleep", path)
        program = subprocess.Popen([str(path), "600"])
        self.programs.append(program)
        return program

    def start(self, *args, **env):
        self.logs_before = set(os.listdir(LOGS)) if os.path.isdir(LOGS) else set()
        env = dict(os.environ, TERM="xterm", MONO_REGISTRY_PATH=str(self.registry),
                   INSTALLER=str(self.dir / "VirtualValidationAddOnInstaller.exe"), **env)
        self.child = pexpect.spawn(os.path.join(ROOT, "stubs", "start"), list(args), env=env,
                                   encoding="utf-8", timeout=120)
        self.child.logfile_read = self.output = io.StringIO()
        self.keys_typed = 0
        return self

    def key(self, prompt, key):
        """Waits for the prompt, then types the key; Mono's first key read asks for the cursor."""
        self.child.expect_exact(prompt)
        if self.keys_typed == 0:
            self.child.expect_exact("\x1b[6n")
            self.child.send("\x1b[1;1R")
        self.keys_typed += 1
        time.sleep(0.5)
        self.child.send(key)
        return self

    def finish(self):
        """Waits for the end of the run; gives its console output and its log."""
        try:
            self.child.expect(pexpect.EOF)
        finally:
            self.child.close(force=True)
        [log] = set(os.listdir(LOGS)) - self.logs_before
        with open(os.path.join(LOGS, log), encoding="utf-8-sig") as f:
            return self.output.getvalue(), f.read()


@pytest.fixture
def installer(tmp_path):
    installer = Installer(tmp_path)
    yield installer
    for program in installer.programs:
        program.kill()
        program.wait()


def test_confirm_ignores_other_keys_and_n_cancels(installer):
    installer.install(AUTOMATIONDESK)
    installer.setup("AutomationDesk", "DS_Patch.exe")

    out, log = installer.start().key("(Y)es or (N)o", "x").key("", "n").finish()

    assert "n\r\nSetup canceled." in out
    assert "x\r\n" not in out
    assert "User cancelled Setup." in log
    assert installer.called() == []


@pytest.mark.parametrize("pending", ["value", "key"])
def test_pending_reboot_stops_before_installing(installer, pending):
    if pending == "value":
        key = installer.registry / LOCAL_MACHINE / "system/currentcontrolset/control/session manager"
        key.mkdir(parents=True)
        (key / "values.xml").write_text('<values><value name="PendingFileRenameOperations" '
                                        'type="string-array"><string>a</string></value></values>')
    else:
        (installer.registry / PENDING_REBOOT_KEY).mkdir(parents=True)
    installer.install(AUTOMATIONDESK)
    installer.setup("AutomationDesk", "DS_Patch.exe")

    out, log = installer.start().key("(Y)es or (N)o", "y").key("Press any key to exit.", " ").finish()

    assert "A reboot is pending. To continue you must first reboot your PC." in out
    assert "A reboot is pending" in log
    assert installer.called() == []


def test_running_programs_cancel_retry_and_stop(installer):
    (installer.dir / "programs.txt").write_text(
        "[GUI]\ntool = vvaigui.exe\n[GUIless]\nservice = VVAIService.exe\nbroken line\n")
    installer.start_program("vvaigui")

    out, log = installer.start().key("(Y)es or (N)o", "y").key("(R)etry or (C)ancel", "c").finish()

    assert "Close the following programs first:\r\nvvaigui.exe\r\n" in out
    assert "Setup canceled." in out
    assert "User cancelled Setup." in log

    service = installer.start_program("vvaiservice")
    installer.start().key("(Y)es or (N)o", "y")
    installer.child.expect_exact("(R)etry or (C)ancel")
    gui = installer.programs.pop(0)
    gui.kill()
    gui.wait()
    installer.key("", "r")
    out, log = installer.finish()

    assert "OK\r\n" in out
    assert "No supported installations found." in out
    assert service.poll() is not None
    assert "Stopping process: VVAIService" in log
    assert "Error in line 5: no '=' found." in log


def test_detects_products_and_installs_patches(installer):
    installer.install(AUTOMATIONDESK)
    installer.setup("AutomationDesk", "DS_Patch.exe")
    installer.install(CONTROLDESK)
    installer.setup("ControlDesk", "DS_Broken.exe", code=3)
    installer.install(HILAPI)
    installer.install(PYTHON_EXTENSIONS)
    installer.setup("torneTec Python Extensions", "DS_Python.exe", mode=0o644)
    installer.install(RCPHIL + "1", root="/elsewhere")
    installer.install(RCPHIL + "2", root=str(installer.tmp))
    installer.setup("RCP_HIL", "DS_Rcp.exe")
    installer.install(TARGETLINK64 + "1")
    installer.install(TARGETLINK64 + "2")
    installer.setup("TargetLinkx64", "DS_Tl.exe")
    installer.install(RTT)
    installer.setup("RTT", "RealTimeTesting1.exe")

    out, log = installer.start("--ignorependingreboot", TORNETEC_ROOT=str(installer.tmp)).finish()

    assert "(Y)es or (N)o" not in out
    assert "torneTec TargetLink x64 3.4 (2 instances)" in out
    assert "Installing torneTec AutomationDesk 3.6 patches:  OK" in out
    assert "Installing torneTec ControlDesk 4.3 patches:  not OK" in out
    assert "Installing torneTec HIL API .NET 1.3 patches:  nothing to install" in out
    assert "Installing torneTec Python Extensions 1.3 patches:  not OK" in out
    assert "Installing torneTec RCP & HIL 7.4 patches:  OK" in out
    assert "Installing torneTec Real-Time Testing 2.0 patches:  OK" in out
    assert "Installing torneTec TargetLink x64 patches for instance 2:  OK" in out
    assert "One or more errors occured during of patch setups." in out
    calls = sorted((call.split()[0], call.split()[-1]) for call in installer.called())
    assert calls == [("DS_Broken.exe", CONTROLDESK), ("DS_Patch.exe", AUTOMATIONDESK),
                     ("DS_Rcp.exe", RCPHIL + "2"),
                     ("DS_Tl.exe", TARGETLINK64 + "1"), ("DS_Tl.exe", TARGETLINK64 + "2"),
                     ("RealTimeTesting1.exe", "/sr")]
    assert all(" --nogui --ignorependingreboot " in call and " --install " in call
               for call in installer.called() if call.startswith("DS_"))
    assert "Supported installations found:" in log
    assert "One or more errors occured during of patch setups." in log
    assert installer.child.exitstatus == 1


def test_finish_offers_reboot_when_a_setup_leaves_one_pending(installer):
    installer.install(AUTOMATIONDESK)
    installer.setup("AutomationDesk", "DS_Patch.exe",
                    script='mkdir -p "$MONO_REGISTRY_PATH/%s"' % PENDING_REBOOT_KEY)

    out, log = installer.start().key("(Y)es or (N)o", "y").key("(R)eboot or (C)ancel", "r").finish()

    assert "restart asked for with: -r -t 5 " in out
    assert "Rebooting system." in log

    shutil.rmtree(installer.registry / PENDING_REBOOT_KEY)
    out, log = installer.start().key("(Y)es or (N)o", "y").key("(R)eboot or (C)ancel", "c").finish()

    assert "You have chosen NOT to reboot your system now." in out
    assert "restart asked for" not in out

    shutil.rmtree(installer.registry / PENDING_REBOOT_KEY)
    shutil.rmtree(installer.dir / "AutomationDesk")
    out, log = installer.start().key("(Y)es or (N)o", "y").key("Press any key to exit.", " ").finish()

    assert "torneTec Virtual Validation Add-On for torneTec Release 7.4 installed." in out
    assert "finished." in out


def test_verbose_flag_is_handed_on_only_when_given(installer):
    installer.install(AUTOMATIONDESK)
    installer.setup("AutomationDesk", "DS_Patch.exe")

    installer.start("--ignorependingreboot").finish()
    installer.start("--ignorependingreboot", "--verbose").finish()

    assert installer.called() == [
        "DS_Patch.exe --nogui --ignorependingreboot --install " + AUTOMATIONDESK,
        "DS_Patch.exe --nogui --ignorependingreboot --verbose --install " + AUTOMATIONDESK]


def test_setup_with_long_output_is_logged(installer):
    installer.install(AUTOMATIONDESK)
    installer.setup("AutomationDesk", "DS_Patch.exe", script="head -c 300000 /dev/zero | tr '\\0' o\n"
                                                            "head -c 300000 /dev/zero | tr '\\0' e >&2")

    out, log = installer.start("--ignorependingreboot").finish()

    assert "Installing torneTec AutomationDesk 3.6 patches:  OK" in out
    assert "o" * 300000 in log and "e" * 300000 in log


def test_real_time_testing_exit_codes_add_up(installer):
    installer.install(RTT)
    failed_once = installer.tmp / "failed_once"
    for name in ["RealTimeTesting1.exe", "RealTimeTesting2.exe"]:
        installer.setup("RTT", name, script='[ -e %s ] && exit 0\ntouch %s\nexit 1' % (failed_once, failed_once))

    out, log = installer.start("--ignorependingreboot").finish()

    assert len(installer.called()) == 2
    assert "Installing torneTec Real-Time Testing 2.0 patches:  not OK" in out

    shutil.rmtree(installer.dir / "RTT")
    installer.setup("RTT", "RealTimeTesting1.exe", mode=0o644)
    out, log = installer.start("--ignorependingreboot").finish()

    assert "Installing torneTec Real-Time Testing 2.0 patches:  not OK" in out
