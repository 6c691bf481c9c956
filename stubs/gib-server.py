#!/usr/bin/env python3
# Stand-in for GİB's download server and its package: builds FOLDER/EFaturaWebSocketWin/GibeImzaAraciKurulum.zip
# (setup.cs compiled with mcs as "Kurulum (setup).exe" and an MSI stand-in of random bytes under another name,
# in a folder with Turkish letters, entry names in code page 857 as Windows' zip tool writes them) and serves FOLDER on 127.0.0.1.
# Usage: gib-server.py PORT FOLDER
import functools, http.server, os, subprocess, sys, zipfile


class Cp857Name(zipfile.ZipInfo):
    def _encodeFilenameFlags(self):
        return self.filename.encode("cp857"), self.flag_bits


port, folder = int(sys.argv[1]), sys.argv[2]
package = os.path.join(folder, "EFaturaWebSocketWin")
os.makedirs(package, exist_ok=True)
setup = os.path.join(package, "setup.exe")
subprocess.run(["mcs", "-out:" + setup, os.path.join(os.path.dirname(os.path.abspath(__file__)), "setup.cs")], check=True)
with zipfile.ZipFile(os.path.join(package, "GibeImzaAraciKurulum.zip"), "w") as zip:
    zip.writestr(Cp857Name("GİB e-İmza Aracı/Kurulum (setup).exe"), open(setup, "rb").read())
    zip.writestr(Cp857Name("GİB e-İmza Aracı/GibeImzaAraciKurulum.msi"), os.urandom(200 * 1024))
os.remove(setup)
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder)
http.server.ThreadingHTTPServer(("127.0.0.1", port), handler).serve_forever()
