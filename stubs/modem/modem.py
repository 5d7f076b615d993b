#!/usr/bin/env python3
"""A stand-in for three GSM USB modems, one SIM each (MOBILIS, OOREDOO, DJEZZY), and their networks.

Each modem is a pseudo-terminal reached through a symlink that Mono's SerialPort lists
(--base /dev/ttyUSB --first 0 gives /dev/ttyUSB0, 1, 2 in that order). It answers the AT commands
both programs send: AT, ATE0/ATE1, AT+CMEE, AT+CSCS, AT+CMGF, AT+CSQ, AT+COPS?, AT+CPMS, AT+CMGL,
AT+CMGR, AT+CMGD, AT+CMGS (> prompt, body up to Ctrl-Z) and AT+CUSD (OK at once, the +CUSD line
half a second later, or before the OK with cusd_with_ok; an open USSD session lives in the modem, so
it survives closing the port).
The network side computes every reply from the dialled code and the SIM's state: balances that
transfers and offers reduce, the PIN check, MOBILIS balance and transfer confirmations sent by SMS,
OOREDOO *585# menu pages, DJEZZY ACTIV offers, bonus and last operations.
State: --state FILE (JSON, one object per SIM), reread before every command so tests can seed it,
missing keys filled from the defaults below (PINs as UssdGateway.DefaultPin). Keys of a SIM: pin,
balance (MOBILIS: the GTS wallet, the others in wallets), network (false: no service, SMS refused
with +CMS ERROR), signal, echo, inbox, sent (every SMS sent), ussd (every USSD string received),
operations, offers, sabaqli (OOREDOO: number -> debt), bonus (DJEZZY), cusd_with_ok, line_delay
(seconds between the lines of an AT+CMGL listing, as a slow SIM gives them).
"""
import argparse, atexit, json, os, pty, re, select, signal, sys, time, tty
from datetime import datetime

OPERATORS = ["MOBILIS", "OOREDOO", "DJEZZY"]
NETWORK = {"MOBILIS": "Mobilis", "OOREDOO": "Ooredoo", "DJEZZY": "Djezzy"}
PREFIX = {"MOBILIS": "06", "OOREDOO": "05", "DJEZZY": "07"}
WALLETS = {"01": "POSTE", "02": "ASSILOU", "03": "A", "04": "GTS", "05": "MOBILIS"}
CAPACITY = 30
DEFAULTS = {
    "MOBILIS": {"pin": "19751", "balance": 15000, "wallets": {"POSTE": 0, "ASSILOU": 0, "A": 0, "MOBILIS": 120}},
    "OOREDOO": {"pin": "1975", "balance": 3500, "sabaqli": {}, "offers": [
        ["40", "Classic 1000", 1000], ["41", "Classic 2000", 2000], ["18*3", "Dima 1500", 1500],
        ["50", "Hadra 500", 500], ["51", "Pass Net 1Go", 100], ["52", "Pass Net 5Go", 400],
        ["60", "Gold 2500", 2500], ["61", "Maxy 3000", 3000]]},
    "DJEZZY": {"pin": "1975", "balance": 2500, "bonus": 0, "bonus_rate": 0.02,
               "offers": [["1", "Hadra", 100], ["2", "Hadra Max", 500], ["3", "Mix", 1000]]},
}
COMMON = {"network": True, "signal": 21, "echo": True, "inbox": [], "sent": [], "ussd": [], "operations": [], "next_reference": 1}
pending = []  # (due time, function)


def money(value):
    return f"{value:.2f}"


def stamp(now=None):
    return (now or datetime.now()).strftime("%y/%m/%d,%H:%M:%S+04")


class Modem:
    def __init__(self, op, link, state_path):
        self.op, self.link, self.state_path = op, link, state_path
        self.master, self.slave = pty.openpty()
        tty.setraw(self.slave)  # the stand-in keeps the slave open so the master survives each close
        os.set_blocking(self.master, False)
        self.buffer, self.sms_to, self.session, self.cmee = b"", None, None, 0
        if os.path.lexists(link):
            if os.path.exists(link):
                sys.exit(f"{link} already exists")
            os.remove(link)
        os.symlink(os.ttyname(self.slave), link)

    # ---- state ----
    def load(self):
        try:
            with open(self.state_path, encoding="utf-8") as f:
                self.state = json.load(f)
        except (OSError, ValueError):
            self.state = getattr(self, "state", {})
        sim = self.state.setdefault(self.op, {})
        for key, value in {**COMMON, **DEFAULTS[self.op]}.items():
            sim.setdefault(key, json.loads(json.dumps(value)))
        for sms in sim["inbox"]:
            sms.setdefault("status", "REC UNREAD")
            sms.setdefault("sender", NETWORK[self.op])
            sms.setdefault("time", stamp())
            if "index" not in sms:
                sms["index"] = self.free_index(sim)
        return sim

    def save(self):
        temp = self.state_path + f".{self.op}.tmp"
        with open(temp, "w", encoding="utf-8") as f:
            json.dump(self.state, f, ensure_ascii=False, indent=1)
        os.replace(temp, self.state_path)

    @staticmethod
    def free_index(sim):
        used = {sms.get("index") for sms in sim["inbox"]}
        return next((i for i in range(1, CAPACITY + 1) if i not in used), None)

    def deliver(self, sender, body):
        sim = self.load()
        index = self.free_index(sim)
        if index is not None:  # a full SIM loses the message
            sim["inbox"].append({"index": index, "status": "REC UNREAD", "sender": sender, "time": stamp(), "body": body})
            self.save()
            self.write(f'\r\n+CMTI: "SM",{index}\r\n')

    # ---- serial side ----
    def write(self, text):
        try:
            os.write(self.master, text.encode("ascii", "replace"))
        except BlockingIOError:
            pass  # nobody has read the port for a while: the output is lost, as on a real line

    def receive(self, data):
        if self.load()["echo"]:
            self.write(data.decode("ascii", "replace"))
        self.buffer += data
        while True:
            if self.sms_to is not None:
                end = min((i for i in (self.buffer.find(b"\x1a"), self.buffer.find(b"\x1b")) if i >= 0), default=-1)
                if end < 0:
                    return
                body, sent = self.buffer[:end].decode("ascii", "replace"), self.buffer[end] == 0x1A
                self.buffer = self.buffer[end + 1:]
                self.write(self.send_sms(body) if sent else "\r\nOK\r\n")
                continue
            if b"\r" not in self.buffer:
                return
            line, self.buffer = self.buffer.split(b"\r", 1)
            line = line.decode("ascii", "replace").strip()
            if line:
                try:
                    reply = self.command(line)
                except (ValueError, KeyError, IndexError):
                    reply = "\r\nERROR\r\n"
                if reply is not None:
                    self.write(reply)

    def error(self, code, text, kind="CME"):
        return "\r\nERROR\r\n" if not self.cmee else f"\r\n+{kind} ERROR: {text if self.cmee == 2 else code}\r\n"

    def command(self, line):
        sim, cmd = self.load(), line.upper()
        ok = "\r\nOK\r\n"
        if not cmd.startswith("AT"):
            return None
        cmd, arg = cmd[2:], line[2:]
        if cmd in ("", "Z"):
            return ok
        if cmd in ("E0", "E1"):
            sim["echo"] = cmd == "E1"
            self.save()
            return ok
        if cmd.startswith("+CMEE="):
            self.cmee = int(cmd[6:] or 0)
            return ok
        if cmd.startswith(("+CSCS=", "+CMGF=", "+CPMS=")):
            used = len(sim["inbox"])
            return (f"\r\n+CPMS: {used},{CAPACITY},{used},{CAPACITY},{used},{CAPACITY}\r\n" if cmd.startswith("+CPMS") else "") + ok
        if cmd == "+CSQ":
            return f"\r\n+CSQ: {sim['signal'] if sim['network'] else 99},99\r\n" + ok
        if cmd == "+COPS?":
            return (f'\r\n+COPS: 0,0,"{NETWORK[self.op]}",2\r\n' if sim["network"] else "\r\n+COPS: 0\r\n") + ok
        if cmd.startswith("+CMGL"):
            wanted = (arg.split("=", 1) + ['"ALL"'])[1].strip('"').upper()
            listed = [sms for sms in sorted(sim["inbox"], key=lambda s: s["index"]) if wanted in ("ALL", sms["status"])]
            text = "".join(f'\r\n+CMGL: {sms["index"]},"{sms["status"]}","{sms["sender"]}",,"{sms["time"]}"\r\n{encode(sms["body"])}' for sms in listed)
            for sms in listed:
                sms["status"] = "REC READ"
            self.save()
            reply, delay = text + ("\r\n" if text else "") + ok, sim.get("line_delay", 0)
            for number, line in enumerate(reply.splitlines(True) if delay else []):
                pending.append((time.time() + delay * number, lambda line=line: self.write(line)))
            return None if delay else reply
        if cmd.startswith("+CMGR="):
            sms = next((s for s in sim["inbox"] if str(s["index"]) == cmd[6:].strip()), None)
            if sms is None:
                return self.error(321, "invalid memory index", "CMS")
            text = f'\r\n+CMGR: "{sms["status"]}","{sms["sender"]}",,"{sms["time"]}"\r\n{encode(sms["body"])}\r\n'
            sms["status"] = "REC READ"
            self.save()
            return text + ok
        if cmd.startswith("+CMGD="):
            index, _, flag = cmd[6:].partition(",")
            flag = int(flag or 0)
            keep = {0: lambda s: str(s["index"]) != index.strip(), 4: lambda s: False}.get(flag, lambda s: s["status"] == "REC UNREAD")
            if flag == 0 and all(keep(s) for s in sim["inbox"]):
                return self.error(321, "invalid memory index", "CMS")
            sim["inbox"] = [s for s in sim["inbox"] if keep(s)]
            self.save()
            return ok
        if cmd.startswith("+CMGS="):
            if not sim["network"]:
                return self.error(331, "no network service", "CMS")
            self.sms_to = arg[6:].strip().strip('"')
            return "\r\n> "
        if cmd == "+CUSD?":
            return "\r\n+CUSD: 1\r\n" + ok
        m = re.fullmatch(r'\+CUSD=(\d)(?:,"([^"]*)"(?:,\d+)?)?', arg, re.I)
        if m:
            if m.group(1) == "2":
                self.session = None
                return ok
            if m.group(2) is None:
                return ok
            if not sim["network"]:
                return self.error(30, "no network service")
            text = m.group(2).strip()
            if sim.get("cusd_with_ok"):
                self.ussd(text)
            else:
                pending.append((time.time() + 0.5, lambda: self.ussd(text)))
            return ok
        return "\r\nERROR\r\n"

    def send_sms(self, body):
        sim = self.load()
        reference = sim["next_reference"]
        sim["next_reference"] = reference % 255 + 1
        sim["sent"].append({"to": self.sms_to, "body": body, "at": datetime.now().isoformat(timespec="seconds"), "reference": reference})
        self.sms_to = None
        self.save()
        return f"\r\n+CMGS: {reference}\r\n\r\nOK\r\n"

    def ussd(self, text):
        sim = self.load()
        sim["ussd"].append(text)
        reply = self.network(sim, text)
        self.save()
        if reply is None:
            self.write("\r\n+CUSD: 4\r\n")  # no session to answer
        else:
            status, body = reply
            self.write(f'\r\n+CUSD: {status},"{encode(body)}",{15 if body.isascii() else 72}\r\n')

    # ---- network side ----
    def network(self, sim, text):
        session, self.session = self.session, None
        if not text.startswith("*"):
            return None if session is None else session(sim, text)
        m = re.fullmatch(r"\*(\d+)((?:\*[^*#]*)*)#", text)
        key, args = (m.group(1), m.group(2).split("*")[1:]) if m else (None, [])
        op = self.op
        if op == "MOBILIS" and key in ("633", "630") and len(args) == 4:
            return self.transfer(sim, args[0], args[3], args[2], args[1], "recharge")
        if op == "MOBILIS" and key == "696" and len(args) == 5 and args[0] == "1":
            return self.transfer(sim, args[1], args[4], args[3], args[2], "activation")
        if op == "MOBILIS" and key == "632" and len(args) == 2 and args[0] == "01":
            if args[1] != sim["pin"]:
                return 0, "Code PIN incorrect. Demande refusee."
            wallets = {**sim["wallets"], "GTS": sim["balance"]}
            body = "Votre Balance: " + " ".join(f"{name}: {money(wallets.get(name, 0))} DZD" for name in WALLETS.values())
            pending.append((time.time() + 1, lambda: self.deliver("Mobilis", body)))
            return 0, "Votre demande a ete prise en compte. Vous allez recevoir un SMS."
        if op == "OOREDOO" and key == "580" and len(args) == 3:
            return self.transfer(sim, args[0], args[2], args[1], None, "recharge")
        if op == "OOREDOO" and key == "585" and len(args) >= 2:
            failure = self.check(sim, args[0], args[-1])
            if failure or len(args) == 2:
                return (0, failure) if failure else self.menu(sim, args[0], 0, 3)
            offer = next((o for o in sim["offers"] if o[0] == "*".join(args[1:-1])), None)
            return self.offer(sim, args[0], offer) if offer else (0, f"Code offre {'*'.join(args[1:-1])} invalide.")
        if op == "OOREDOO" and key == "200" and len(args) == 1:
            return (0, f"Votre solde est de {money(sim['balance'])} dinars") if args[0] == sim["pin"] else (0, "Code PIN incorrect.")
        if op == "OOREDOO" and key == "221" and len(args) == 1:
            if args[0] != sim["pin"]:
                return 0, "Code PIN incorrect."
            ops = sim["operations"][-10:]
            return 0, ("Vos 10 dernieres transactions:\r\n" + "\r\n".join(
                f"{o['at']} {o['kind']} {money(o['amount'])} DA {o['phone']}" for o in reversed(ops))) if ops else "Aucune transaction."
        if op == "DJEZZY" and key in ("760", "761") and len(args) == 3:
            return self.transfer(sim, args[0], args[2], args[1], None, "recharge" if key == "760" else "facture")
        if op == "DJEZZY" and key == "760" and len(args) == 2:
            failure = self.check(sim, args[0], args[1])
            return (0, failure) if failure else self.menu(sim, args[0], 0, len(sim["offers"]))
        if op == "DJEZZY" and key == "766" and not args:
            return 0, f"Solde: {money(sim['balance'])} DA"
        if op == "DJEZZY" and key == "764" and not args:
            return 0, f"Votre bonus Flexy: {money(sim['bonus'])} DA"
        if op == "DJEZZY" and key == "762" and not args:
            ops = sim["operations"][-3:]
            return 0, ("Dernieres operations:\r\n" + "\r\n".join(
                f"{o['at']} {o['kind']} {money(o['amount'])} DA vers {o['phone']}" for o in reversed(ops))) if ops else "Aucune operation recente."
        return 0, f"Code USSD {text} invalide."

    def check(self, sim, phone, pin, amount=None, wallet="GTS"):
        """The failure text of a request, or None when it can go on."""
        if pin != sim["pin"]:
            return "Code PIN incorrect. Operation refusee."
        if not re.fullmatch(PREFIX[self.op] + r"\d{8}", phone):
            return f"Numero {phone} invalide pour {NETWORK[self.op]}."
        if amount is not None and (not re.fullmatch(r"\d+", amount) or int(amount) == 0):
            return f"Montant {amount} invalide."
        if amount is not None and int(amount) > self.funds(sim, wallet):
            return f"Solde insuffisant pour transferer {amount} DA."
        return None

    def funds(self, sim, wallet, spend=0):
        if wallet == "GTS":
            sim["balance"] -= spend
            return sim["balance"]
        sim["wallets"][wallet] = sim["wallets"].get(wallet, 0) - spend
        return sim["wallets"][wallet]

    def record(self, sim, kind, phone, amount, wallet="GTS"):
        self.funds(sim, wallet, amount)
        sim["operations"].append({"at": datetime.now().strftime("%d/%m %H:%M"), "kind": kind, "phone": phone, "amount": amount})
        if self.op == "DJEZZY":
            sim["bonus"] = round(sim["bonus"] + amount * sim["bonus_rate"], 2)

    def transfer(self, sim, phone, pin, amount, code, kind):
        wallet = WALLETS.get(code, "GTS") if code is not None else "GTS"
        failure = "Code fournisseur invalide." if code is not None and code not in WALLETS else self.check(sim, phone, pin, amount, wallet)
        if failure:
            return 0, failure
        amount = int(amount)

        def done(sim):
            if amount > self.funds(sim, wallet):
                return 0, f"Solde insuffisant pour transferer {amount} DA."
            self.record(sim, kind, phone, amount, wallet)
            if self.op == "MOBILIS":
                sms = f"Vous avez recharge le {phone} d'un montant de {money(amount)} DZD."
                pending.append((time.time() + 1, lambda: self.deliver("Mobilis", sms)))
            return 0, f"Transfert de {amount} DA vers {phone} effectue avec succes."

        def ask():
            return self.confirm(f"Transfert de {amount} DA vers {phone}. Tapez 1 pour confirmer, 2 pour annuler.", done)
        debt = sim.get("sabaqli", {}).get(phone)
        if not debt:
            return ask()

        def sabaqli(sim, choice):
            if choice not in ("1", "2"):
                return 0, "Choix invalide."
            if choice == "2":
                sim["sabaqli"].pop(phone, None)
            return ask()
        self.session = sabaqli
        return 1, f"Le {phone} a un Sabaqli de {money(debt)} DA. Rembourser le Sabaqli avec ce transfert ?\r\n1- Non\r\n2- Oui"

    def confirm(self, question, action):
        def answer(sim, choice):
            return action(sim) if choice == "1" else (0, "Operation annulee.") if choice == "2" else (0, "Choix invalide.")
        self.session = answer
        return 1, question

    def offer(self, sim, phone, offer):
        code, label, price = offer

        def done(sim):
            if price > sim["balance"]:
                return 0, f"Solde insuffisant pour l'offre {label}."
            self.record(sim, "offre " + label, phone, price)
            return 0, f"Offre {label} activee avec succes pour {phone}."
        return self.confirm(f"Activer {label} ({price} DA) pour {phone} ?\r\n1- Confirmer\r\n2- Annuler", done)

    def menu(self, sim, phone, page, size):
        offers = sim["offers"][page * size:(page + 1) * size]
        more = len(sim["offers"]) > (page + 1) * size
        lines = [f"{i}-{label} {price}DA" for i, (code, label, price) in enumerate(offers, 1)]

        def choose(sim, choice):
            if choice == "0" and more:
                return self.menu(sim, phone, page + 1, size)
            if choice.isdigit() and 1 <= int(choice) <= len(offers):
                return self.offer(sim, phone, offers[int(choice) - 1])
            return 0, "Choix invalide."
        self.session = choose
        return 1, f"Choisissez pour {phone}:\r\n" + "\r\n".join(lines + (["0-Plus"] if more else []))


def encode(text):
    """Text the ASCII port can carry as it is, else UCS-2 hex as the modem gives it."""
    return text if text.isascii() else text.encode("utf-16-be").hex().upper()


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--state", required=True)
    parser.add_argument("--base", default="/dev/ttyUSB")
    parser.add_argument("--first", type=int, default=0)
    options = parser.parse_args()
    modems = []
    atexit.register(lambda: [os.remove(m.link) for m in modems if os.path.islink(m.link) and os.readlink(m.link) == os.ttyname(m.slave)])
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    signal.signal(signal.SIGINT, lambda *_: sys.exit(0))
    for number, op in enumerate(OPERATORS, options.first):
        modems.append(Modem(op, f"{options.base}{number}", options.state))
    for modem in modems:
        modem.load()
        modem.save()
    for modem in modems:
        print(modem.op, modem.link, flush=True)
    print("ready", flush=True)
    by_fd = {m.master: m for m in modems}
    while True:
        pending.sort(key=lambda item: item[0])
        wait = max(0, pending[0][0] - time.time()) if pending else None
        ready, _, _ = select.select(list(by_fd), [], [], wait)
        for fd in ready:
            by_fd[fd].receive(os.read(fd, 4096))
        while pending and pending[0][0] <= time.time():
            pending.pop(0)[1]()


if __name__ == "__main__":
    main()
