#!/usr/bin/env python3
"""Stand-in for the FiveM server (FXServer, outside this project), installed by the module's Updater
as server-bin/alpine/opt/cfx-server/ld-musl-x86_64.so.1. It reads the +exec'd server.cfg for
udpLogAddress, rcon_password and endpoint_add_udp, sends its log lines to the UDP log address, and
answers Quake-style RCON on the endpoint. "shutdown" says "[Console] Goodbye!" and exits ten seconds
later unless ended before. Three commands stand for players: "standin_join <name> <ip>",
"standin_chat <name> <message>" and "standin_leave <name>"; any other command is echoed to the log
as console output. It writes the arguments it was started with to fxserver-args.txt in its working
folder."""
import hashlib, shlex, socket, sys, time

args = sys.argv[1:]
with open('fxserver-args.txt', 'w') as f:
    f.write('\n'.join(args) + '\n')
config = {}
for i, arg in enumerate(args[:-1]):
    if arg == '+exec':
        try:
            for line in open(args[i + 1]):
                try:
                    parts = shlex.split(line, comments=True)
                except ValueError:
                    continue
                if len(parts) >= 2:
                    key = parts[1] if parts[0] == 'set' and len(parts) >= 3 else parts[0]
                    config[key] = parts[-1]
        except OSError:
            pass

log_host, log_port = config['udpLogAddress'].rsplit(':', 1)
bind_host, bind_port = config['endpoint_add_udp'].rsplit(':', 1)
log_socket = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
rcon = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
rcon.bind((bind_host, int(bind_port)))


def log(line):
    log_socket.sendto(line.encode(), (log_host, int(log_port)))


log(f'[Console] Server license key {"set" if config.get("sv_licenseKey") else "missing"}, hostname {config.get("sv_hostname", "")}')
log('[AMP] Ready')
while True:
    packet, sender = rcon.recvfrom(65535)
    words = packet[4:].decode(errors='replace').split(' ', 2)
    if len(words) < 3 or words[0] != 'rcon' or words[1] != config.get('rcon_password'):
        rcon.sendto(b'\xff\xff\xff\xffprint\nInvalid password.', sender)
        continue
    command = words[2]
    name, _, rest = command.partition(' ')
    rcon.sendto(b'\xff\xff\xff\xffprint\n' + command.encode(), sender)
    if name == 'shutdown':
        # The module ends the process when it reads the goodbye; left alone, it ends by itself later.
        log('[Console] Goodbye!')
        time.sleep(10)
        sys.exit(0)
    elif name == 'standin_join':
        player, ip = rest.rsplit(' ', 1)
        log(f'[Player] {player} (license:{hashlib.sha1(player.encode()).hexdigest()[:12]}) joined from {ip}')
    elif name == 'standin_chat':
        player, _, message = rest.partition(' ')
        log(f'[Chat] {player}: {message}')
    elif name == 'standin_leave':
        log(f'[Player] {rest} disconnected (Exiting)')
    else:
        log(f'[Console] {command}')
