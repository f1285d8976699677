import json, pathlib, subprocess

EXE = pathlib.Path(__file__).resolve().parents[1] / "src/bin/Release/net48/Setup_Instalar1.exe"


def test_self_test_writes_its_nine_checks(tmp_path):
    report = tmp_path / "report.json"
    assert subprocess.run(["mono", str(EXE), "--self-test", str(report)], timeout=60).returncode == 0
    assert json.loads(report.read_text(encoding="utf-8")) == ["manifesto HTTPS válido"] + ["URL inválida bloqueada"] * 5 + [
        "arquivo íntegro aceito", "conteúdo alterado bloqueado", "arquivo incompleto bloqueado"]
    assert [p.name for p in tmp_path.iterdir()] == ["report.json"]


def test_folder_with_a_quote_exits_2_without_a_window(tmp_path):
    # A window would keep the process running past the timeout.
    assert subprocess.run(["mono", str(EXE), '/D=%s"x' % tmp_path], timeout=60).returncode == 2
