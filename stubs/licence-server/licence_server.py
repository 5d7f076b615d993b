#!/usr/bin/env python3
"""A stand-in for the licence server that RECHARGE MOBILE asks before opening (ActivationService).

Protocol (TCP, one exchange per connection, UTF-8 lines ending in "\n"):
    request  "ACTIVATION <workstation>"
    answer   "ACTIVE <workstation>" when the workstation is in the list of activated workstations,
             "REFUSE <workstation>" when it is not, "ERREUR <reason>" for any other request.
This stand-in's list of activated workstations is empty, so it refuses every workstation.
Each answer is also printed, one line per request.

Usage: python3 stubs/licence-server/licence_server.py [CONFIG]
It listens on the host:port of the LicenceServer setting in CONFIG, the program's .config file
(default: src/App.config, the setting both programs are built with), on loopback only.
"""
import os
import socketserver
import sys
import xml.etree.ElementTree as ElementTree

ACTIVATED_WORKSTATIONS = set()


def configured_address(config_path):
    setting = ElementTree.parse(config_path).find("./appSettings/add[@key='LicenceServer']")
    if setting is None:
        sys.exit(f"{config_path}: no LicenceServer setting")
    host, _, port = setting.get("value").rpartition(":")
    if host not in ("127.0.0.1", "localhost", "::1"):
        sys.exit(f"{config_path}: {host} is not a loopback address")
    return host, int(port)


def answer(request):
    command, _, workstation = request.strip().partition(" ")
    if command != "ACTIVATION" or not workstation:
        return "ERREUR requête inconnue"
    return ("ACTIVE " if workstation in ACTIVATED_WORKSTATIONS else "REFUSE ") + workstation


class Handler(socketserver.StreamRequestHandler):
    def handle(self):
        reply = answer(self.rfile.readline(1024).decode("utf-8", "replace"))
        self.wfile.write((reply + "\n").encode("utf-8"))
        print(reply, flush=True)


if __name__ == "__main__":
    default_config = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "..", "src", "App.config")
    address = configured_address(sys.argv[1] if len(sys.argv) > 1 else default_config)
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    with socketserver.ThreadingTCPServer(address, Handler) as server:
        print(f"serveur de licences (stand-in) à l'écoute sur {address[0]}:{address[1]}", flush=True)
        server.serve_forever()
