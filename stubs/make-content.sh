#!/usr/bin/env bash
# Makes the content folder of the dealer-server stand-in (stubs/DealerServer): a catalogue file
# (katalog.json) and its media, all made here with ffmpeg and mcs; nothing of it is tracked.
# Usage: stubs/make-content.sh DIR
set -euo pipefail
dir=${1:?usage: make-content.sh DIR}
mkdir -p "$dir"
cd "$dir"
ff() { ffmpeg -nostdin -loglevel error -y "$@"; }

# Türler: slug, ad, kapak renkleri, ses frekansı
genres=("caz|Caz|#2B3A67|#496A81|#F1E9DA|220" "pop|Pop|#C0392B|#E67E22|#FFF5E6|330" "lounge|Lounge|#1D4D4F|#3E8E7E|#E8F6EF|440")
albums_json=""; tracks_json=""; genres_json=""
for g in "${genres[@]}"; do
  IFS='|' read -r slug name from to ink freq <<<"$g"
  genres_json+="${genres_json:+,}{\"slug\":\"$slug\",\"name\":\"$name\",\"cover\":{\"from\":\"$from\",\"to\":\"$to\",\"ink\":\"$ink\"}}"
  album="$slug-1"
  mkdir -p kapak
  ff -f lavfi -i "color=c=$from:s=64x64" -frames:v 1 "kapak/$album.png"
  albums_json+="${albums_json:+,}{\"id\":\"$album\",\"title\":\"$name Seçkisi\",\"genre\":\"$slug\",\"cover\":\"kapak/$album.png\"}"
  for n in 1 2 3; do
    key="muzik/$album/0$n"
    mkdir -p "$key"
    ff -f lavfi -i "sine=frequency=$((freq * n)):duration=12" -c:a aac -b:a 64k -f hls -hls_time 4 \
      -hls_playlist_type vod -hls_segment_filename "$key/%04d.ts" "$key/liste.m3u8"
    tracks_json+="${tracks_json:+,}{\"key\":\"$key\",\"album\":\"$album\",\"genre\":\"$slug\",\"title\":\"$name Parça $n\"}"
  done
done

mkdir -p anons
for a in kampanya:Kampanya duyuru:Duyuru saat:Saat-başı kapanis:Kapanış; do
  ff -f lavfi -i "sine=frequency=880:duration=2" -c:a libmp3lame "anons/${a%%:*}.mp3"
done

# Güncelleme: yalnızca çalıştığını yanına yazan küçük bir program.
mkdir -p guncelleme
cat > guncelleme/kurulum.cs <<'CS'
class Kurulum
{
    static void Main(string[] args)
    {
        string dir = System.AppDomain.CurrentDomain.BaseDirectory;
        System.IO.File.AppendAllText(System.IO.Path.Combine(dir, "kuruldu.txt"),
            System.DateTime.Now.ToString("s") + " " + string.Join(" ", args) + "\n");
    }
}
CS
mcs -nologo -out:guncelleme/kurulum.exe guncelleme/kurulum.cs
rm guncelleme/kurulum.cs

cat > katalog.json <<JSON
{
  "slots": [{"hour": 0, "genre": "lounge"}, {"hour": 8, "genre": "caz"}, {"hour": 13, "genre": "pop"}, {"hour": 19, "genre": "lounge"}],
  "genres": [$genres_json],
  "albums": [$albums_json],
  "tracks": [$tracks_json],
  "announcements": [
    {"id": "kampanya", "title": "Hafta sonu kampanyası", "plan": "every15", "file": "anons/kampanya.mp3", "startsInDays": -1, "days": 30},
    {"id": "duyuru", "title": "Mağaza duyurusu", "plan": "every30", "file": "anons/duyuru.mp3", "startsInDays": -1},
    {"id": "saat", "title": "Saat başı anonsu", "plan": "every60", "file": "anons/saat.mp3", "startsInDays": -1},
    {"id": "kapanis", "title": "Kapanış anonsu", "plan": "timed", "file": "anons/kapanis.mp3", "startsInDays": -1, "times": [1260, 1290]},
    {"id": "yilbasi", "title": "Yılbaşı indirimi", "plan": "every30", "file": "anons/kampanya.mp3", "startsInDays": 7, "days": 14}
  ],
  "accounts": [{"username": "magaza", "password": "sifre123", "name": "Örnek Mağazacılık",
                "branches": [{"name": "Kadıköy", "code": "KDK-01"}, {"name": "Beşiktaş", "code": "BJK-02"}]}],
  "update": {"version": "1.0.1", "build": 2, "file": "guncelleme/kurulum.exe"}
}
JSON
echo "içerik hazır: $dir"
